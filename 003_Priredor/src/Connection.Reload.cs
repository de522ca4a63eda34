using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>Reloads the node list, then the line list.</summary>
        private async Task ReloadNetwork()
        {
            // Nodes load here, so LoadLines gets false and does not load them again.
            await LoadNodes(true);
            await LoadLines(false);
        }
    }
}
