/*
 * Declares the COM contract through which unmanaged clients drive a SharePoint connection.
 * Initialize takes the site URL, credentials and authentication mode. The other members upload
 * streams, set column values on files, query and change check-out state, probe URLs and pages, and
 * read authentication cookies. Every member returns void, so each result comes back through out
 * parameters.
 */
using Microsoft.SharePoint.Client;
using System.Runtime.InteropServices;

namespace Pelteno.SharepointInterop
{
    /// <summary>
    /// Because the interface is IUnknown-based, COM clients bind to methods by vtable slot.
    /// Reordering, inserting or removing members therefore changes the binary contract, and the
    /// fixed Guid identifies this contract to clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("893F30EB-FDE6-40D7-B4CF-4B846CC74105")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISharepointAPI
    {
        void Initialize(string spURL, string userName, string password, [In] SPAuthenticationType authType);
        void GetErrorString([Out] out string errorString);
        void GetSharepointServerVersion([Out] out int nBuild, [Out] out int nMajor, [Out] out int nMinor, [Out] out int nRevision);
        void PutDocument([In] System.Runtime.InteropServices.ComTypes.IStream stream, [In] string dstRelativeUrl, [In] bool bAllowCreateFolders);
        void SetMetaDataOnFile([In] string fileRelativeUrl, [In] Pelteno.SharepointInterop.ColumnInfo[] arColumnInfoArray);
        void Close();
        void UrlToWebUrl([In] string strURL, [Out] out string strProtocol, [Out] out string strHost, [Out] out string strSitePath, [Out] out string strDocPath, [Out] out int nPort);
        void GetSourceControlState([In] string fileRelativeUrl, [Out] out SPCheckoutStatus state, [Out] out string strCheckedOutUser);
        void CheckOutFile([In] string strRelativeUrl);
        void CheckInFile([In] string strRealtiveUrl, [In] string strComment, [In] SPCheckinType checkinType);
        void UndoCheckout([In] string strRelativeUrl);
        void DoesFileExist([In] string strRelativeUrl, out bool bDoesExist);
        void TestWebFormExistance([In] string dstUrl, [Out] out string strResponse);
        void PageExists([In] string strUrl, [Out] out bool bExists);


        void GetFedAuthCookie([Out] out string strFedAuth);

        void GetRTFACookie([Out] out string strrtFA);

        void CreateFoldersIfNecessary([In] string dstRelativetUrl);
    };


    /// <summary>
    /// The values are explicit because COM callers pass them as plain integers, so renumbering
    /// would change what existing clients select.
    /// </summary>
    [ComVisible(true)]
    public enum SPAuthenticationType
    {
        Default = 0,
        Forms = 1,
        Anonymous = 2,
        ClaimsBased = 3,
    }
}
