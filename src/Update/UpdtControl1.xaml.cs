using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Services;

namespace Update
{
    /// <summary>
    /// The first page: what the server has that this installation lacks.
    /// </summary>
    public partial class UpdtControl1 : UserControl
    {
        private MainWindow _mw;

        public UpdtControl1()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
        }

        /// <summary>
        /// Gives the package lines of the server list that the local lists lack, without the SQL
        /// packages, which go into sqlList. Information lines are never updates.
        /// </summary>
        public List<string> GetServerVersionUpdates(ref List<string> sqlList)
        {
            var newPackages = _mw.ServerRepoList.Except(_mw.LocalRepoList)
                .Where(line => HostRepoService.GetPackageFile(line) != null)
                .ToList();
            sqlList = newPackages.Where(IsSqlPackage).ToList();
            var updates = newPackages.Except(sqlList).ToList();

            if (updates.Any() || sqlList.Any())
            {
                lblText1.Content = "Updates are available for Fennotra WebServer.";
                lblText2.Content = "Click Next to update.";
                lblText3.Content = string.Join(", ", updates.Concat(sqlList).Select(HostRepoService.GetPackageFile));
            }
            else
            {
                lblText1.Content = "Fennotra WebServer is up to date.";
                lblText2.Content = string.Empty;
                lblText3.Content = string.Empty;
            }
            return updates;
        }

        private static bool IsSqlPackage(string line)
        {
            string package = HostRepoService.GetPackageFile(line).ToUpperInvariant();
            return package.EndsWith(VariableName.GENERIC_SQL_SEARCH_FILTER) || package.Contains(VariableName.COMMON_SQL_SEARCH_FILTER);
        }
    }
}
