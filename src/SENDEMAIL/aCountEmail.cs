/*
 * Pairs an account string with an integer count in a small value type whose fields are public and
 * writable.
 */
using System.Timers;
using System.Windows.Forms;

using VparLib;
using Chilkat;

using System.Data.SqlClient;

namespace SENDEMAIL
{
    internal struct aCountEmail
    {
        public string sAcount;
        public int iNumberCount;
        /// <summary>
        /// A struct constructor must assign both fields before returning.
        /// </summary>
        public aCountEmail(string _sAcount, int _iNumberCount)
        {
            this.sAcount = _sAcount;
            this.iNumberCount = _iNumberCount;
        }
    }
}
