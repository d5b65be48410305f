/*
 * end-to-end tests invoke the program's entry point with a SQLite connection string, a "-" and a
 * node-list hash, then check the printed " | " rows, while one test calls Node.Runtime directly.
 * Run captures the program's console output by swapping Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MotoHoursService.Tests
{
    public class MotoHoursServiceTests
    {
        /// <summary>
        /// lowercase hex SHA-256 of the node file copied beside the test binaries, passed as the
        /// third argument so the program's hash comparison accepts it.
        /// </summary>
        private static readonly string NodesHash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "plcOpcUaNodes.xml"))));

        //runs the program's entry point and returns what it printed
        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(ProductionData).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // restoring in finally keeps later tests printing to the real console even if the
                // entry point throws.
                Console.SetOut(console);
            }

            return output.ToString();
        }

        [Fact]
        public void PrintsRuntimesOfLast5And60MinutesPerNode()
        {
            string dbPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "production.db");
            DateTime now = DateTime.Now;
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PRODUCTION_DATA.sql"));
                command.ExecuteNonQuery();
                // Press ran 50 to 40 and 4 to 2 minutes ago, so 600 + 120 = 720 seconds in the
                // hour and 120 in the last five; Robot ran 30 to 10, giving 1200 and 0.
                var rows = new (string Node, string Value, int MinutesAgo)[]
                {
                    ("Press", "True", 50), ("Press", "False", 40), ("Robot", "True", 30),
                    ("Robot", "False", 10), ("Press", "True", 4), ("Press", "False", 2), ("Unlisted", "True", 1)
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    command.CommandText = $"INSERT INTO PRODUCTION_DATA VALUES ({i + 1}, 'opc.tcp://plc1:4840', 'ns=3;s={rows[i].Node}.Running', " +
                        $"'{rows[i].Value}', '{now.AddMinutes(-rows[i].MinutesAgo):yyyy-MM-dd HH:mm:ss}')";
                    command.ExecuteNonQuery();
                }
            }

            string output = Run("Data Source=" + dbPath, "-", NodesHash);

            Assert.Contains("opc.tcp://plc1:4840 | ns=3;s=Press.Running | PressMotoHours | 120 | 720", output);
            Assert.Contains("opc.tcp://plc1:4840 | ns=3;s=Robot.Running | RobotMotoHours | 0 | 1200", output);
        }

        [Theory]
        [InlineData("Invalid number of arguments!", "Data Source=:memory:", "-")]
        [InlineData("Hashes of PlcOpcUaNodes do not match!", "Data Source=:memory:", "-", "0000")]
        public void RefusesBadArguments(string message, params string[] args)
        {
            // two arguments fail the count check, and a wrong hash is refused before any row is
            // printed.
            string output = Run(args);

            Assert.StartsWith(message, output);
            Assert.DoesNotContain(" | ", output);
        }

        [Theory]
        [InlineData(0, "True", "True")]
        [InlineData(10, "True", "False", "True")]
        [InlineData(20, "False", "True", "False", "True")]
        public void RuntimeSumsRunsEndedByFalse(double expected, params string[] newestFirst)
        {
            DateTime now = DateTime.Now;
            // records lie 10 seconds apart, newest first; True,False,True counts only the oldest
            // True at -20 s, ended by False at -10 s, giving 10, because the newest True has no
            // False after it.
            Node node = new Node()
            {
                Records = newestFirst.Select((value, i) => new NodeRecord() { Value = value, Timestamp = now.AddSeconds(-10 * i) }).ToList()
            };

            Assert.Equal(expected, node.Runtime());
        }
    }
}
