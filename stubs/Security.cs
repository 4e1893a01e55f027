// Stand-in for sign-in: the user token is computed from the names, and impersonation is a scope that does nothing.
using System;

namespace GrassValley.Mseries.Security
{
    public class UserCredentials
    {
        private string m_userName;
        private string m_domain;

        public UserCredentials(string userName, string password, string domain, bool persistent)
        {
            m_userName = userName;
            m_domain = domain;
        }

        public int GetUserToken()
        {
            return string.Format("{0}\\{1}", m_domain, m_userName).GetHashCode();
        }

        public IDisposable Impersonate()
        {
            return new ImpersonationScope();
        }

        private class ImpersonationScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
