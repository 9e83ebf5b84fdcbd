/*
 * Drives SharepointAPI against a new Site in each test, and checks the results both through the
 * API and directly in the site's folder on disk. Failures are checked in pairs: the exception type
 * thrown, and the text GetErrorString keeps afterwards, read through Site.Error. Site.Connect
 * initialises with Site.USER and Site.PASSWORD unless given others. Site.Put uploads through a
 * NativeStream and creates missing folders unless told not to.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.SharePoint.Client;
using Pelteno.SharepointInterop;
using Xunit;

namespace Pelteno.Tests
{
    public class SharepointAPITests
    {
        /// <summary>
        /// A small fixed content that each test compares byte for byte.
        /// </summary>
        private static readonly byte[] CONTENT = { 37, 80, 68, 70 };

        /// <summary>
        /// Three ways of writing the same user, plus one name form under each other authentication
        /// type, must all act as CORP\alice.
        /// </summary>
        [Theory]
        [InlineData(@"CORP\alice", SPAuthenticationType.Default)]
        [InlineData("CORP/alice", SPAuthenticationType.Default)]
        [InlineData("alice@CORP", SPAuthenticationType.Default)]
        [InlineData(@"CORP\alice", SPAuthenticationType.Forms)]
        [InlineData(@"CORP\alice", SPAuthenticationType.ClaimsBased)]
        public void PutDocument_LandsAsTheSignedInUser(string strUser, SPAuthenticationType authType)
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect(authType, strUser);
                Site.Put(api, "/Lib/A/x.pdf", CONTENT);
                // The bytes land under the site folder, in a folder A that the upload had to
                // create.
                Assert.Equal(CONTENT, System.IO.File.ReadAllBytes(Path.Combine(site.Folder, "Lib", "A", "x.pdf")));

                api.CheckOutFile("/Lib/A/x.pdf");
                SPCheckoutStatus state;
                string strCheckedOutUser;
                api.GetSourceControlState("/Lib/A/x.pdf", out state, out strCheckedOutUser);
                Assert.Equal(SPCheckoutStatus.SPCheckedOutOnline, state);
                // Whatever form the name was given in, the checkout is recorded under CORP\alice.
                Assert.Equal(Site.USER, strCheckedOutUser);
            }
        }

        [Fact]
        public void Initialize_NameWithoutSeparator_Fails()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = new SharepointAPI();
                // A name with no backslash, slash or at sign is rejected, and the reason is kept
                // as the error string.
                Assert.Throws<ArgumentException>(() => api.Initialize(site.Url, "alice", Site.PASSWORD, SPAuthenticationType.Default));
                Assert.Equal("Username not formatted correctly", Site.Error(api));
            }
        }

        [Fact]
        public void Initialize_Anonymous_ReadsFromAnAnonymousSite()
        {
            // Site(true) accepts requests without credentials.
            using (Site site = new Site(true))
            {
                // Written straight to disk, so the file exists without any upload.
                System.IO.File.WriteAllBytes(Path.Combine(site.Folder, "Lib", "x.pdf"), CONTENT);
                bool bExists;
                // An anonymous connection is made with an empty user and password.
                site.Connect(SPAuthenticationType.Anonymous, "", "").DoesFileExist("/Lib/x.pdf", out bExists);
                Assert.True(bExists);
            }
        }

        [Fact]
        public void Initialize_ClaimsBased_GivesTheTokenOrFails()
        {
            using (Site site = new Site())
            {
                string strFedAuth;
                // A claims-based connection hands back a non-empty FedAuth token.
                site.Connect(SPAuthenticationType.ClaimsBased).GetFedAuthCookie(out strFedAuth);
                Assert.False(string.IsNullOrEmpty(strFedAuth));

                SharepointAPI api = new SharepointAPI();
                // With a wrong password, claims-based Initialize throws NullReferenceException,
                // and the error string names claims authentication.
                Assert.Throws<NullReferenceException>(() => api.Initialize(site.Url, Site.USER, "wrong", SPAuthenticationType.ClaimsBased));
                Assert.StartsWith("Claims Based Authentication fails", Site.Error(api));
            }
        }

        [Fact]
        public void GetSharepointServerVersion_GivesTheSiteVersionOrTellsWhyNot()
        {
            // The site reports build 15.0.4569.1000.
            using (Site site = new Site(false, "15.0.4569.1000"))
            {
                int nBuild, nMajor, nMinor, nRevision;
                // The out parameters come in the order build, major, minor, revision; the assert
                // below reorders them to major, minor, build, revision, so 4569 is the build.
                site.Connect().GetSharepointServerVersion(out nBuild, out nMajor, out nMinor, out nRevision);
                Assert.Equal(new[] { 15, 0, 4569, 1000 }, new[] { nMajor, nMinor, nBuild, nRevision });

                // Default Initialize with a wrong password does not throw; the failure only shows
                // on the first request.
                SharepointAPI api = site.Connect(SPAuthenticationType.Default, Site.USER, "wrong");
                Assert.Throws<WebException>(() => api.GetSharepointServerVersion(out nBuild, out nMajor, out nMinor, out nRevision));
                Assert.Contains("401", Site.Error(api));
                // The error string is the underlying message followed by the failing method's name
                // and "Fails".
                Assert.EndsWith("GetSharepointServerVersion Fails", Site.Error(api));
            }
        }

        [Fact]
        public void PutDocument_WithoutCreatingFolders_FailsOnAMissingFolder()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                // With folder creation turned off, a missing folder fails the upload with
                // WebException.
                Assert.Throws<WebException>(() => Site.Put(api, "/Lib/Missing/x.pdf", CONTENT, false));
                Assert.Contains("Put Document Fails", Site.Error(api));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateFoldersIfNecessary_MakesEachMissingFolderUnderItsParent(bool bFirstExists)
        {
            using (Site site = new Site())
            {
                // The theory runs with A missing and with A already present, so creation must both
                // make and skip a level.
                if (bFirstExists)
                {
                    Directory.CreateDirectory(Path.Combine(site.Folder, "Lib", "A"));
                }
                // Takes a file path; only the folders before the file name are created.
                site.Connect().CreateFoldersIfNecessary("/Lib/A/B/x.pdf");
                Assert.True(Directory.Exists(Path.Combine(site.Folder, "Lib", "A", "B")));
                // B must be made under A and not beside it under Lib.
                Assert.False(Directory.Exists(Path.Combine(site.Folder, "Lib", "B")));
            }
        }

        [Fact]
        public void SetMetaDataOnFile_SetsEachColumn()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                ColumnInfo title = new ColumnInfo { m_ColumnName = "Title", m_ColumnValue = "Report" };
                ColumnInfo client = new ColumnInfo { m_ColumnName = "Client", m_ColumnValue = "Acme" };
                // Both columns are set in one call and read back below through the file's list
                // item.
                api.SetMetaDataOnFile("/Lib/x.pdf", new[] { title, client });

                ListItem item = api.GetFileByFullUrl(site.Url + "Lib/x.pdf").ListItemAllFields;
                Assert.Equal("Report", item["Title"]);
                Assert.Equal("Acme", item["Client"]);
            }
        }

        [Fact]
        public void CheckInFile_RaisesTheVersionThatItsTypeNames()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                api.CheckOutFile("/Lib/x.pdf");
                // A new upload is 1.0 (see GetFileByFullUrl_ReturnsTheLoadedFile), so a major
                // check-in gives 2.0 and a following minor one gives 2.1.
                api.CheckInFile("/Lib/x.pdf", "major", SPCheckinType.SPMajorCheckin);
                Assert.Equal("2.0", api.GetFileByFullUrl(site.Url + "Lib/x.pdf").UIVersionLabel);
                api.CheckOutFile("/Lib/x.pdf");
                api.CheckInFile("/Lib/x.pdf", "minor", SPCheckinType.SPMinorCheckin);
                Assert.Equal("2.1", api.GetFileByFullUrl(site.Url + "Lib/x.pdf").UIVersionLabel);
            }
        }

        [Fact]
        public void UndoCheckout_GivesTheFileBack()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                api.CheckOutFile("/Lib/x.pdf");
                api.UndoCheckout("/Lib/x.pdf");
                SPCheckoutStatus state;
                string strCheckedOutUser;
                api.GetSourceControlState("/Lib/x.pdf", out state, out strCheckedOutUser);
                Assert.Equal(SPCheckoutStatus.SPNotCheckedOutNone, state);
                // When nothing is checked out, the user comes back as an empty string, not null.
                Assert.Equal("", strCheckedOutUser);
            }
        }

        [Fact]
        public void CheckInFile_NotCheckedOut_FailsWithTheSiteMessage()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                // Checking in a file that is not checked out throws ServerException; the error
                // string is the server's message followed by " CheckInFile Fails".
                Assert.Throws<ServerException>(() => api.CheckInFile("/Lib/x.pdf", "", SPCheckinType.SPMajorCheckin));
                Assert.Equal("The file \"/Lib/x.pdf\" is not checked out to CORP\\alice. CheckInFile Fails", Site.Error(api));
            }
        }

        [Fact]
        public void DoesFileExist_AnswersOrThrowsBeforeInitialize()
        {
            using (Site site = new Site())
            {
                bool bExists;
                // Before Initialize there is no client context, so the call throws
                // NullReferenceException.
                Assert.Throws<NullReferenceException>(() => new SharepointAPI().DoesFileExist("/Lib/x.pdf", out bExists));
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                api.DoesFileExist("/Lib/x.pdf", out bExists);
                Assert.True(bExists);
                // A missing file gives false and does not throw.
                api.DoesFileExist("/Lib/y.pdf", out bExists);
                Assert.False(bExists);
            }
        }

        [Fact]
        public void UrlToWebUrl_SplitsTheAddressAsTheSiteAnswers()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Uri uri = new Uri(site.Url);
                string strProtocol, strHost, strSitePath, strDocPath;
                int nPort;
                // The space in the library name comes back percent-encoded in the document path,
                // and the site path is empty for a web at the root.
                api.UrlToWebUrl(site.Url + "Shared Documents/a/x.pdf", out strProtocol, out strHost, out strSitePath, out strDocPath, out nPort);
                Assert.Equal(new object[] { "http", "127.0.0.1", uri.Port, "", "/Shared%20Documents/a/x.pdf" },
                    new object[] { strProtocol, strHost, nPort, strSitePath, strDocPath });

                // Only http and https are accepted as protocols; ftp is rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => api.UrlToWebUrl("ftp://127.0.0.1/Lib/x.pdf", out strProtocol, out strHost, out strSitePath, out strDocPath, out nPort));
                Assert.Contains("invalid URI protocol", Site.Error(api));
            }
        }

        [Fact]
        public void TestWebFormExistance_AnswersForAnExistingLibraryOnly()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                string strResponse;
                // Succeeds for an existing library even though x.pdf was never uploaded.
                api.TestWebFormExistance(site.Url + "Lib/x.pdf", out strResponse);
                // A library that does not exist makes the request fail with WebException.
                Assert.Throws<WebException>(() => api.TestWebFormExistance(site.Url + "Missing/x.pdf", out strResponse));
            }
            // The same call must also work when the web sits below the host, at /sites/team.
            using (Site site = new Site(false, "16.0.0.0", "/sites/team"))
            {
                string strResponse;
                site.Connect().TestWebFormExistance(site.Url + "Lib/x.pdf", out strResponse);
            }
        }

        [Fact]
        public void PageExists_AnswersTrueOrFalse()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Lib/x.pdf", CONTENT);
                bool bExists;
                // Takes a full URL, unlike DoesFileExist, which takes a server-relative path.
                api.PageExists(site.Url + "Lib/x.pdf", out bExists);
                Assert.True(bExists);
                api.PageExists(site.Url + "Lib/y.pdf", out bExists);
                Assert.False(bExists);
            }
        }

        [Fact]
        public void GetFileByFullUrl_ReturnsTheLoadedFile()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                Site.Put(api, "/Shared Documents/x.pdf", CONTENT);
                // The full URL may be percent-encoded; the file comes back with its properties
                // already loaded.
                Microsoft.SharePoint.Client.File file = api.GetFileByFullUrl(site.Url + "Shared%20Documents/x.pdf");
                Assert.Equal("1.0", file.UIVersionLabel);
                Assert.Equal(CheckOutType.None, file.CheckOutType);
            }
        }

        [Fact]
        public void Close_LetsGoOfTheContext()
        {
            using (Site site = new Site())
            {
                SharepointAPI api = site.Connect();
                // After Close the API has no context, so later calls fail as they would before
                // Initialize, with an error string that names the null context.
                api.Close();
                bool bExists;
                Assert.Throws<NullReferenceException>(() => api.DoesFileExist("/Lib/x.pdf", out bExists));
                Assert.StartsWith("Sharepoint Client Context is null", Site.Error(api));
            }
        }
    }
}
