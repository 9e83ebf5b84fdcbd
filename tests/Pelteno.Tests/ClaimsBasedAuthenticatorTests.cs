/*
 * Tests the claims-based authenticator and the AES helper against a Site listening on a loopback
 * port. Each test that opens a Site disposes it, so its server and folder last only for that test.
 * SignIn wraps GetClientContext and passes the cookie container and FedAuth value by ref, so a
 * test can check what the call fills in or leaves as it was. Encrypt produces the stored-password
 * layout, so tests can give ValidateCredentials and DecryptStringAES encrypted input.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CryptoNamespace;
using Microsoft.SharePoint.Client;
using omSPClaimsBasedAuthenticatorNS;
using Pelteno.SharepointInterop;
using Xunit;

namespace Pelteno.Tests
{
    public class ClaimsBasedAuthenticatorTests
    {
        /// <summary>
        /// The secret that omSPClaimsBasedAuthenticator.SendRequest decrypts with
        /// </summary>
        private const string SECRET = "<crypto-secret>";

        /// <summary>
        /// Always signs in as Site.USER; only the password varies between callers. The RtFA value
        /// GetClientContext sets is thrown away.
        /// </summary>
        private static ClientContext SignIn(Site site, string strPassword, ref CookieContainer container, ref string strFedAuth)
        {
            string strRtFA = null;
            return new omSPClaimsBasedAuthenticator().GetClientContext(Site.USER, strPassword, site.Url, ref container, ref strFedAuth, ref strRtFA);
        }

        /// <summary>
        /// Encrypts as the stored passwords are: base64 of salt, IV and AES cipher text
        /// </summary>
        private static string Encrypt(string strPlain, string strSecret)
        {
            // The random 16-byte salt makes two encryptions of the same text differ, so a
            // decryptor must read the salt back from the first 16 bytes.
            byte[] arSalt = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(arSalt);
            // With only a password and a salt, Rfc2898DeriveBytes uses its default iteration count
            // and hash; the decrypting side must derive the key the same way.
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(strSecret, arSalt))
            using (Aes aes = Aes.Create())
            {
                // 32 bytes selects AES-256. The IV is the random one Aes.Create made, which is why
                // it is written into the output.
                aes.Key = key.GetBytes(32);
                byte[] arPlain = Encoding.UTF8.GetBytes(strPlain);
                // The Aes defaults are CBC with PKCS7 padding, so the cipher is a whole number of
                // 16-byte blocks. For example, "secret" is 6 bytes and gives 16 bytes of cipher,
                // 48 bytes in all with the salt and IV, and 64 base64 characters.
                byte[] arCipher = aes.CreateEncryptor().TransformFinalBlock(arPlain, 0, arPlain.Length);
                return Convert.ToBase64String(arSalt.Concat(aes.IV).Concat(arCipher).ToArray());
            }
        }

        [Fact]
        public void GetClientContext_SignsInAndLoadsTheWeb()
        {
            using (Site site = new Site())
            {
                CookieContainer container = null;
                string strFedAuth = null;
                ClientContext context = SignIn(site, Site.PASSWORD, ref container, ref strFedAuth);
                // The web sits at the site root because Site was built with an empty web path.
                Assert.Equal("/", context.Web.ServerRelativeUrl);
                // The FedAuth value handed back must be the same token that sits in the container
                // as the SPOIDCRL cookie for the site address.
                Assert.Equal(strFedAuth, container.GetCookies(new Uri(site.Url))["SPOIDCRL"].Value);
            }
        }

        [Fact]
        public void GetClientContext_WrongPassword_ReturnsNullAndLogs()
        {
            // A fresh temp folder per run, so log files from other runs cannot match the search
            // below.
            string strLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // On Mono, a "local:" event log type writes EventLog entries as files under the given
            // folder, so the test can read what the failed sign-in logged.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + strLog);
            try
            {
                using (Site site = new Site())
                {
                    CookieContainer container = null;
                    string strFedAuth = "before";
                    // A failed sign-in returns null and leaves both ref arguments untouched: the
                    // container stays null and the FedAuth keeps "before".
                    Assert.Null(SignIn(site, "wrong", ref container, ref strFedAuth));
                    Assert.Null(container);
                    Assert.Equal("before", strFedAuth);
                }
                // Scans every logged file, in every subfolder, for the 401 status text from the
                // rejected request.
                Assert.Contains(Directory.GetFiles(strLog, "*", SearchOption.AllDirectories), f => System.IO.File.ReadAllText(f).Contains("(401) Unauthorized"));
            }
            finally
            {
                // The variable is process-wide, so it is cleared even when an assert fails;
                // Site.cs also turns off parallel test runs for this reason.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(strLog, true);
            }
        }

        [Fact]
        public void UrlToWebUrl_GivesTheSiteAnswerOrFalse()
        {
            using (Site site = new Site())
            {
                string strWebUrl, strFileUrl;
                // The file part comes back decoded, so "a%20b.pdf" becomes "a b.pdf", and the web
                // part is server-relative.
                Assert.True(new omSPClaimsBasedAuthenticator("alice", Site.PASSWORD, "CORP").UrlToWebUrl(site.Url + "Lib/a%20b.pdf", out strWebUrl, out strFileUrl));
                Assert.Equal("/", strWebUrl);
                Assert.Equal("Lib/a b.pdf", strFileUrl);

                // A bad password gives false rather than an exception.
                Assert.False(new omSPClaimsBasedAuthenticator("alice", "wrong", "CORP").UrlToWebUrl(site.Url + "Lib/x.pdf", out strWebUrl, out strFileUrl));
                // FreePort returns a port it has just released, so nothing answers there and the
                // call gives false.
                Assert.False(new omSPClaimsBasedAuthenticator("alice", Site.PASSWORD, "CORP").UrlToWebUrl("http://127.0.0.1:" + Site.FreePort() + "/Lib/x.pdf", out strWebUrl, out strFileUrl));
            }
        }

        [Fact]
        public void FormFileSaveStringAndSaveFormURL_BuildTheDialogAddresses()
        {
            // The parameterless constructor is enough here because these two methods only build
            // strings and send no request.
            omSPClaimsBasedAuthenticator auth = new omSPClaimsBasedAuthenticator();
            // The expected string keeps scheme, host and port, drops the rest of the path, and
            // appends the site path (empty here), _vti_bin/owssvr.dll, the library and the filter.
            Assert.Equal("http://sp:81/_vti_bin/owssvr.dll?location=Docs&dialogview=FileSave&FileDialogFilterValue=*.pdf",
                auth.FormFileSaveString("http://sp:81/Docs/x.pdf", "", "Docs", "*.pdf"));
            // Here the site path "/sites/a" is kept between host and _vti_bin.
            Assert.Equal("http://sp/sites/a/_vti_bin/owssvr.dll?location=Docs&dialogview=FileSave&FileDialogFilterValue=*.pdf",
                auth.FormFileSaveString("http://sp/sites/a/Docs", "/sites/a", "Docs", "*.pdf"));
            // SaveForm puts library and file name together in location.
            Assert.Equal("http://sp/_vti_bin/owssvr.dll?location=Docs/x.pdf&dialogview=SaveForm",
                auth.SaveFormURL("http://sp/Docs", "", "Docs", "x.pdf"));
            Assert.Equal("http://sp/sites/a/_vti_bin/owssvr.dll?location=Docs/x.pdf&dialogview=SaveForm",
                auth.SaveFormURL("http://sp/sites/a/Docs", "/sites/a", "Docs", "x.pdf"));
        }

        [Fact]
        public void NeedsMetaData_AnswersWhetherTheLibraryHasASaveForm()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", new byte[1]);
                // Setting a Client value on a file in Lib gives that library a column of its own.
                api.SetMetaDataOnFile("/Lib/x.pdf", new[] { new ColumnInfo { m_ColumnName = "Client", m_ColumnValue = "Acme" } });
                omSPClaimsBasedAuthenticator auth = new omSPClaimsBasedAuthenticator("alice", Site.PASSWORD, "CORP");
                // True even for y.pdf, which does not exist, so the answer depends on the library
                // and not the file.
                Assert.True(auth.NeedsMetaData(site.Url, "", "Lib", "y.pdf"));
                // Shared Documents has no added column, so no metadata is needed.
                Assert.False(auth.NeedsMetaData(site.Url, "", "Shared Documents", "x.pdf"));
                // A library that does not exist gives false rather than throwing.
                Assert.False(auth.NeedsMetaData(site.Url, "", "Missing", "x.pdf"));
            }
        }

        [Fact]
        public void ValidateCredentials_TakesPlainOrEncryptedPasswords()
        {
            using (Site site = new Site())
            {
                CookieContainer container = null;
                string strFedAuth = null;
                Web web = SignIn(site, Site.PASSWORD, ref container, ref strFedAuth).Web;
                omSPClaimsBasedAuthenticator auth = new omSPClaimsBasedAuthenticator();
                Assert.True(auth.ValidateCredentials(web, "alice", Site.PASSWORD, "CORP"));
                // The same password, encrypted with SECRET, is also accepted, so
                // ValidateCredentials takes the encrypted form as well.
                Assert.True(auth.ValidateCredentials(web, "alice", Encrypt(Site.PASSWORD, SECRET), "CORP"));
                Assert.False(auth.ValidateCredentials(web, "alice", "wrong", "CORP"));
            }
        }

        [Fact]
        public void DecryptStringAES_DecryptsItsOwnCipherOnly()
        {
            // A non-ASCII character round-trips because both sides use UTF-8.
            Assert.Equal("pässword", Crypto.DecryptStringAES(Encrypt("pässword", "shared"), "shared"));
            // 40 zero bytes leave 16 for salt, 16 for IV and only 8 of cipher, less than one AES
            // block, so decryption fails. ThrowsAny accepts whichever exception type results.
            Assert.ThrowsAny<Exception>(() => Crypto.DecryptStringAES(Convert.ToBase64String(new byte[40]), "shared"));
            // "secret" is not valid base64, so this fails in Convert before any decryption.
            Assert.Throws<FormatException>(() => Crypto.DecryptStringAES("secret", "shared"));
        }
    }
}
