/*
 * Parses the pipe-separated launch string into connection data, table names and sender details in
 * one step.
 */
namespace SolraDex.AgyoLogSender
{
    public class SenderParams
    {
        public static SenderParams CreateParams(string connPars)
        {
            // The string needs at least 17 parts: 0 to 3 build the connection, 4 and 5 are the log
            // and semaphore tables, and 6 to 16 fill SenderInfo in property order. Fewer parts
            // throw IndexOutOfRangeException and extra parts are ignored. A '|' inside any value
            // shifts every later field by one.
            var pars = connPars.Split('|');
            return new SenderParams
                       {
                           ConnData = new Connections.ConnectionData(pars[0], pars[1], pars[2], pars[3]),
                           DbParameters = new DbParams(pars[4], pars[5]),
                           Sender = new SenderInfo
                                        {
                                            ProductName = pars[6],
                                            VatCode = pars[7],
                                            TaxId = pars[8],
                                            Licence = pars[9],
                                            TsIdInstallationCode = pars[10],
                                            TsIdEnvironmentCode = pars[11],
                                            TsIdCompanyCode = pars[12],
                                            Owner = pars[13],
                                            Tenant = pars[14],
                                            SystemInstallation = pars[15],
                                            Hostname = pars[16],
                                        }
                       };
        }

        public SenderInfo Sender { get; set; }
        public DbParams DbParameters { get; set; }
        public Connections.ConnectionData ConnData { get; set; }
    }
}
