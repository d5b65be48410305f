/*
 * Reads PLC endpoint and node mappings from plcOpcUaNodes.xml beside the executable and checks the
 * file's hash against the third argument. It then queries PRODUCTION_DATA twice for the same
 * endpoints, once over the last 300 seconds and once over the last 60 minutes. Each result set is
 * grouped by endpoint and node, and each node's running seconds are summed from FALSE-then-TRUE
 * record pairs. One line is printed per configured node found in the hour window, and any
 * exception is printed instead of rethrown.
 */
using ExpiCore;
using ExpiCore.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MotoHoursService
{
    class MotoHoursService
    {
        static void Main(string[] args)
        {
            try
            {
                // Exactly three arguments are required: args[0] is passed to Connect and args[2]
                // is the expected hash of the nodes file.
                if (args.Length != 3)
                {
                    throw new Exception("Invalid number of arguments!");
                }

                //nacitam opc uzly
                string opcNodesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plcOpcUaNodes.xml");

                if (!File.Exists(opcNodesPath))
                {
                    throw new Exception("plcOpcUaNodes.xml file does not exist!");
                }

                List<PlcOpcUaNodeSerialization> plcOpcUaNodeSerializations;
                string nodesXml;
                using (StreamReader reader = new StreamReader(opcNodesPath))
                {
                    nodesXml = reader.ReadToEnd();

                    // The whole file text is hashed before deserializing, so any edit to the XML
                    // stops the run unless args[2] is updated to match.
                    if (HashService.Instance.ComputeHashCode(nodesXml) != args[2])
                    {
                        throw new Exception("Hashes of PlcOpcUaNodes do not match!");
                    }

                    plcOpcUaNodeSerializations = SerializationService.Instance.Deserialize<List<PlcOpcUaNodeSerialization>>(nodesXml);
                }

                // An empty or null mapping list ends the run with no output and no database
                // connection.
                if (plcOpcUaNodeSerializations == null || !plcOpcUaNodeSerializations.Any())
                {
                    return;
                }

                //pripojeni DB
                var dbCommunicator = new Expi40DbCommunicator.DbCommunicator();
                dbCommunicator.Connect(args[0]);

                //nacteni produkcnich dat
                var productionData = dbCommunicator.GetProductionData<ProductionData>($"SELECT * FROM PRODUCTION_DATA WITH (NOLOCK) " +
                    $"WHERE ENDPOINT in ('{ string.Join("','", plcOpcUaNodeSerializations.Select(r => r.Endpoint?.Replace("'", "''")).Distinct())}') " +
                    $"and TIMESTAMP >= '{DateTime.Now.AddSeconds(-300).ToString("yyyy-MM-dd HH:mm:ss")}' " +
                    $"ORDER BY ID desc");

                if (productionData == null)
                {
                    return;
                }

                // The 300-second window supplies ProdRuntime. A node with no rows in this window
                // gets 0 through GetProdRuntime.
                var productionEndpoints = GetEndpoints(productionData);

                //nacteni historickych dat
                var historicalData = dbCommunicator.GetProductionData<ProductionData>($"SELECT * FROM PRODUCTION_DATA WITH (NOLOCK) " +
                    $"WHERE ENDPOINT in ('{ string.Join("','", plcOpcUaNodeSerializations.Select(r => r.Endpoint?.Replace("'", "''")).Distinct())}') " +
                    $"and TIMESTAMP >= '{DateTime.Now.AddMinutes(-60).ToString("yyyy-MM-dd HH:mm:ss")}' " +
                    $"ORDER BY ID desc");

                if (historicalData == null)
                {
                    return;
                }

                // Statistics are driven by this hour window. A configured node with no rows in the
                // last hour produces no output line, even if it appears in the shorter window.
                var historicalEndpoints = GetEndpoints(historicalData);

                List<Statistics> statistics = new List<Statistics>();
                historicalEndpoints.ForEach(he =>
                {
                    // Only nodes whose endpoint and node id pair appears in the mapping list are
                    // kept, so the First call below always finds a match.
                    he.Nodes.Where(hn => plcOpcUaNodeSerializations.Any(r => r.Endpoint == he.Address && r.NodeId == hn.Id)).ToList().ForEach(hn =>
                    {
                        statistics.Add(
                            new Statistics()
                            {
                                PlcEndpoint = he.Address,
                                PlcNodeId = hn.Id,
                                ExpiNodeId = plcOpcUaNodeSerializations.First(r => r.Endpoint == he.Address && r.NodeId == hn.Id).AasProperty,
                                ProdRuntime = GetProdRuntime(he.Address, hn.Id, productionEndpoints),
                                HistorRuntime = hn.Runtime()
                            });
                    });
                });

                statistics.ForEach(s =>
                {
                    Console.WriteLine(s.PlcEndpoint + " | " + s.PlcNodeId + " | " + s.ExpiNodeId + " | " + s.ProdRuntime.ToString() + " | " + s.HistorRuntime.ToString());
                });

            }
            catch (Exception ex)
            {
                // Errors go to standard output as message plus stack trace, and the process ends
                // without rethrowing.
                Console.Write(ex.Message + " - " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Turns flat rows into endpoint, node and record levels. Records keep the order of the
        /// input list, which Node.Runtime relies on to pair each FALSE with the following TRUE.
        /// </summary>
        private static List<Endpoint> GetEndpoints(List<ProductionData> data)
        {
            return data.Select(pd => pd.Endpoint).Distinct().Select(x => new Endpoint()
            {
                Address = x,
                Nodes = data.Where(pd => pd.Endpoint == x).Select(pd => pd.NodeId).Distinct().Select(y => new Node()
                {
                    Id = y,
                    Records = data.Where(pd => pd.Endpoint == x && pd.NodeId == y).Select(z => new NodeRecord()
                    {
                        Value = z.Value,
                        Timestamp = z.Timestamp
                    }).ToList()
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Looks up the node in the short-window endpoints. A missing endpoint or a missing node
        /// both yield 0 instead of null.
        /// </summary>
        private static double GetProdRuntime(string endpoint, string nodeId, List<Endpoint> prodEndpoints)
        {
            Endpoint matchingEndpoint = prodEndpoints.FirstOrDefault(ep => ep.Address == endpoint);

            if (matchingEndpoint == null)
            {
                return 0;
            }

            Node matchingNode = matchingEndpoint.Nodes.FirstOrDefault(n => n.Id == nodeId);

            if (matchingNode == null)
            {
                return 0;
            }

            return matchingNode.Runtime();
        }
    }

    public class ProductionData
    {
        public int Id { get; set; }
        public string Endpoint { get; set; }
        public string NodeId { get; set; }
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class Endpoint
    {
        public string Address { get; set; }
        public List<Node> Nodes { get; set; } = new List<Node>();
    }

    public class Node
    {
        public string Id { get; set; }
        /// <summary>
        /// Sums seconds between each FALSE record and an immediately following TRUE record,
        /// matching values case-insensitively. Example with newest-first records FALSE 10:05:00,
        /// TRUE 10:02:00, FALSE 10:01:00, TRUE 10:00:30 gives 180 + 30 = 210. With no FALSE record
        /// the result is 0.
        /// </summary>
        public double Runtime()
        {
            //ziskam posledni id stroj running = false
            NodeRecord startRecord = Records.FirstOrDefault(val => val.Value.ToUpper() == "FALSE");

            if (startRecord == null)
            {
                return 0;
            }

            int index = Records.IndexOf(startRecord);
            double runtime = 0;
            //iteruju pres zaznamy value
            for (int i = index; i < Records.Count; i++)
            {
                //pokud je value running = false a další prvek je running= true, rozdil t nad nimi je doba behu (v s)
                if (Records[i].Value.ToUpper() == "FALSE" && Records.Count > i + 1 && Records[i + 1].Value.ToUpper() == "TRUE")
                {
                    // The earlier-indexed FALSE is subtracted by the later-indexed TRUE. The
                    // result is positive only when records run newest first, as the ID desc
                    // queries deliver them. A TRUE with no following FALSE adds nothing.
                    runtime += (Records[i].Timestamp - Records[i + 1].Timestamp).TotalSeconds;
                }
            }

            return runtime;
        }

        public List<NodeRecord> Records { get; set; } = new List<NodeRecord>();
    }

    public class NodeRecord
    {
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Both runtimes are in seconds, ProdRuntime from the 300-second window and HistorRuntime from
    /// the 60-minute window.
    /// </summary>
    public struct Statistics
    {
        public string PlcEndpoint { get; set; }
        public string PlcNodeId { get; set; }
        public string ExpiNodeId { get; set; }
        public double ProdRuntime { get; set; }
        public double HistorRuntime { get; set; }
    }
}
