using System.Collections.Generic;
using Fennotor.Common.Utils;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public class ClientConnection : InstanceConnection, IClientConnection
    {
        public virtual int ClientNo { get; set; }
        public virtual int ClientYear { get; set; }

        /// <summary>
        /// -1 = Generic
        /// 0 = Kasse
        /// 1 = Bank
        /// 2 = Bruger
        /// 3 = Stamdata
        /// 4 = Salg
        /// 5 = Faktura
        /// 6 = Vsalg
        /// 7 = Retur
        /// 8 = Kredit
        /// 9 = Lager
        /// 10 = Kassa nota
        /// 11 = Support
        /// 12 = Konsighn
        /// </summary>
        public virtual int ModuleID { get; set; }
        public virtual int SubModuleID { get; set; }

        private List<IReplaceExpression> prefixRules = new List<IReplaceExpression>();

        public ClientConnection()
            : base()
        {
        }

        public ClientConnection(string dataSource, string userId, string password, int clientNo, int clientYear, int moduleId, int subModuleId = -1, string applicationName = null)
            : base(dataSource, userId, password, applicationName)
        {
            ClientNo = clientNo;
            ClientYear = clientYear;
            ModuleID = moduleId;
            SubModuleID = subModuleId;
        }

        public override bool Connect()
        {
            if (!base.Connect())
            {
                return false;
            }
            if (ClientYear < 0)
            {
                // A negative year means the latest year registered for the client.
                ClientYear = this.GetSQLDefault<short>("SELECT MAX(Year) FROM uniadmin..adm_Client WHERE Number = @1", -1, ClientNo);
            }
            // Rewrites short prefixes into database names. For client 7, year 2 this maps c.x. to
            // uni_7.x., y.x. to uni_7_2.x., t.x. to unit_7.x. and ty.x. to unit_7_2.x. The prefix
            // must follow the start, whitespace or a bracket. The rules of an earlier Connect are
            // taken out first, so a reconnect rewrites for the current client and year.
            Replacer.Expressions.RemoveAll(prefixRules.Contains);
            int firstRule = Replacer.Expressions.Count;
            Replacer.Expressions.Add(new ReplaceRegEx(@"(^|\s|\()(c\.(\w*)\.)", @"$1uni_" + ClientNo + ".$3."));
            Replacer.Expressions.Add(new ReplaceRegEx(@"(^|\s|\()(y\.(\w*)\.)", @"$1uni_" + ClientNo + "_" + ClientYear + ".$3."));
            Replacer.Expressions.Add(new ReplaceRegEx(@"(^|\s|\()(t\.(\w*)\.)", @"$1unit_" + ClientNo + ".$3."));
            Replacer.Expressions.Add(new ReplaceRegEx(@"(^|\s|\()(ty\.(\w*)\.)", @"$1unit_" + ClientNo + "_" + ClientYear + ".$3."));
            // Removes a trailing "..", so "c.." becomes uni_7 in USE statements.
            Replacer.Expressions.Add(new ReplaceRegEx(@"(\.\.)(?=\s+|$)", @""));
            prefixRules = Replacer.Expressions.GetRange(firstRule, Replacer.Expressions.Count - firstRule);
            
            if (ClientNo > 0)
            {
                // This goes through the rewrite rules above, so it selects the client database.
                this.SetDB("c..");
            }
            else
            {
                this.SetDB("utool");
            }

            if (SubModuleID < 0)
            {
                // A negative sub-module is looked up from the company table; this needs the
                // database selection above to have succeeded.
                SubModuleID = this.GetSQLDefault<int>("SELECT BranchTypesRef FROM t..Company", -1);
            }
            return true;
        }
    }
}
