// Working replacement of the cloud storage library (namespace PeldavelInterop.CloudStorage). The
// OneDrive service cannot be reached here: a folder of this machine stands in for it, named by the
// environment variable CLOUD_STORAGE_ROOT (a folder under application data when unset), and holds
// the account's files. Sign-in is a plain stand-in: there is no sign-in service here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;

namespace PeldavelInterop.CloudStorage
{
    public static class ProviderFactory
    {
        private static readonly Guid s_OneDriveGuid = new Guid("15baa3d5-b06b-462a-8a8b-3568a5069ba7");

        /// <summary>
        /// Null for a service that this library does not know.
        /// </summary>
        public static Provider GetProvider(Guid providerId, IAuthHandler authHandler)
        {
            if (providerId == s_OneDriveGuid)
                return new Provider("OneDrive", authHandler);
            return null;
        }
    }

    public interface IAuthHandler
    {
        AuthStatus.Result ShowAuth(Uri uri, int width, int height, Func<AuthStatus, AuthStatus.Result> callback);
        string RefreshToken { get; set; }
    }

    public class AuthStatus
    {
        public enum Result
        {
            RESULT_CONTINUE,
            RESULT_CANCEL
        }
    }

    public enum LoginStatus
    {
        Successful,
        Failure,
        InProgress
    }

    public enum KnownFolder
    {
        KnownFolderNone,
        Home
    }

    public class UserAccountInfo
    {
        public string userName;
        public string userEmail;
    }

    /// <summary>
    /// One account of the service. Refresh tokens that it issues are kept in a file under
    /// application data, so a later process can authenticate with them; storage calls throw while
    /// no token is held, as the service answers 401.
    /// </summary>
    public class Provider
    {
        private const string RedirectUri = "https://localhost/cloudstorage/redirect";
        private static readonly object s_TokenLock = new object();

        private IAuthHandler m_AuthHandler;
        private string m_RootPath;
        private string m_RefreshToken = null;
        private List<string> m_IssuedCodes = new List<string>();

        internal Provider(string name, IAuthHandler authHandler)
        {
            Name = name;
            m_AuthHandler = authHandler;
            m_RootPath = Environment.GetEnvironmentVariable("CLOUD_STORAGE_ROOT");
            if (String.IsNullOrEmpty(m_RootPath))
                m_RootPath = Path.Combine(ServiceDataFolder, name);
            try
            {
                Directory.CreateDirectory(m_RootPath);
            }
            catch (Exception)
            {
                // LastErrorMessage tells why the folder cannot be reached
            }
        }

        public string Name { get; private set; }

        /// <summary>
        /// Empty while the storage folder can be reached.
        /// </summary>
        public string LastErrorMessage
        {
            get { return Directory.Exists(m_RootPath) ? "" : "The storage folder " + m_RootPath + " cannot be reached."; }
        }

        /// <summary>
        /// The stand-in has no localized messages of the service to choose from.
        /// </summary>
        public void SetUICulture(CultureInfo culture)
        {
        }

        #region sign-in

        private static string ServiceDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CloudStorage"); }
        }

        private static string TokenFile
        {
            get { return Path.Combine(ServiceDataFolder, "tokens"); }
        }

        private static List<string> ReadTokens()
        {
            return System.IO.File.Exists(TokenFile) ? System.IO.File.ReadAllLines(TokenFile).ToList() : new List<string>();
        }

        /// <summary>
        /// Signs the account in with the token held, or with a new one, and hands it to the handler.
        /// </summary>
        private LoginStatus SignIn()
        {
            if (m_RefreshToken == null)
            {
                lock (s_TokenLock)
                {
                    m_RefreshToken = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(ServiceDataFolder);
                    System.IO.File.AppendAllLines(TokenFile, new string[] { m_RefreshToken });
                }
            }
            m_AuthHandler.RefreshToken = m_RefreshToken;
            return LoginStatus.Successful;
        }

        /// <summary>
        /// The stand-in's sign-in page is its redirect carrying a new code: the handler is asked to
        /// show it, and the account is signed in at once when the handler continues.
        /// </summary>
        public LoginStatus Login()
        {
            string code = Guid.NewGuid().ToString("N");
            lock (m_IssuedCodes)
            {
                m_IssuedCodes.Add(code);
            }
            Uri page = new Uri(RedirectUri + "?code=" + code);
            if (m_AuthHandler.ShowAuth(page, 480, 640, null) != AuthStatus.Result.RESULT_CONTINUE)
                return LoginStatus.Failure;
            return SignIn();
        }

        /// <summary>
        /// A page load of the sign-in: the redirect with a code that was issued signs in, one with
        /// an error fails, anything else is still under way.
        /// </summary>
        public LoginStatus Login(Uri uri)
        {
            if (uri.GetLeftPart(UriPartial.Path) == RedirectUri)
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (query["error"] != null)
                    return LoginStatus.Failure;
                lock (m_IssuedCodes)
                {
                    if (query["code"] != null && m_IssuedCodes.Remove(query["code"]))
                        return SignIn();
                }
            }
            return LoginStatus.InProgress;
        }

        /// <summary>
        /// A malformed token is an error, as the service's answer to a bad request; a token that it
        /// did not issue, or that was revoked, is refused.
        /// </summary>
        public bool Authenticate(string refreshToken)
        {
            if (!Guid.TryParseExact(refreshToken, "N", out _))
                throw new ArgumentException("The refresh token is malformed.");
            lock (s_TokenLock)
            {
                if (!ReadTokens().Contains(refreshToken))
                    return false;
            }
            m_RefreshToken = refreshToken;
            return true;
        }

        public void Logout()
        {
            if (m_RefreshToken != null)
            {
                lock (s_TokenLock)
                {
                    System.IO.File.WriteAllLines(TokenFile, ReadTokens().Where(token => token != m_RefreshToken));
                }
                m_RefreshToken = null;
            }
            m_AuthHandler.RefreshToken = null;
        }

        #endregion

        #region storage

        /// <summary>
        /// The local path of an item's ID; throws while signed out.
        /// </summary>
        internal string LocalPath(string id)
        {
            if (m_RefreshToken == null)
                throw new UnauthorizedAccessException("The service answered 401 (Unauthorized): the account is not signed in.");
            return Path.Combine(m_RootPath, id.TrimStart('/'));
        }

        public UserAccountInfo UserAccount
        {
            get
            {
                LocalPath("/"); // throws while signed out, as every call to the service
                UserAccountInfo info = new UserAccountInfo();
                info.userName = Environment.UserName;
                return info;
            }
        }

        /// <summary>
        /// Every known folder is the account's root.
        /// </summary>
        public Folder GetKnownFolder(KnownFolder knownFolder)
        {
            return GetFolderByID("/");
        }

        public Folder GetFolderByID(string id)
        {
            return Directory.Exists(LocalPath(id)) ? new Folder(this, id) : null;
        }

        public File GetFileByID(string id)
        {
            return System.IO.File.Exists(LocalPath(id)) ? new File(this, id) : null;
        }

        public Object GetObjectByID(string id)
        {
            return (Object)GetFolderByID(id) ?? GetFileByID(id);
        }

        #endregion
    }
}
