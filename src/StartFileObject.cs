namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// The announcement of a file that a user is about to send.
    /// </summary>
    public class StartFileObject
    {
        public string userid;
        public string fileid;
        public string filename;

        public StartFileObject(string userid, string fileid, string filename)
        {
            this.userid = userid;
            this.fileid = fileid;
            this.filename = filename;
        }
    }
}
