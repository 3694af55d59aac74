namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// One chunk of a transferred file. filename holds the file id.
    /// </summary>
    public class FileSenderObject
    {
        public string userid;
        public string filename;
        public byte[] data;

        public FileSenderObject(string userid, string fileid, byte[] data)
        {
            this.userid = userid;
            this.filename = fileid;
            this.data = data;
        }
    }
}
