namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// One chunk of a transferred file.
    /// </summary>
    public class FileSenderObject
    {
        public string userid;
        public string fileid;
        public byte[] data;

        public FileSenderObject(string userid, string fileid, byte[] data)
        {
            this.userid = userid;
            this.fileid = fileid;
            this.data = data;
        }
    }
}
