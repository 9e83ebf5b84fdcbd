namespace Pelteno.SharepointInterop
{
    /// <summary>
    /// One column of a file: its name and the value to set
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public struct ColumnInfo
    {
        public string m_ColumnName;
        public string m_ColumnValue;
    }
}
