namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// One video frame or audio chunk received from a broadcaster.
    /// </summary>
    public class AudioVideoData2
    {
        public string userid;
        public string channelid;
        public byte[] data;

        public AudioVideoData2(string userid, string channelid, byte[] data)
        {
            this.userid = userid;
            this.channelid = channelid;
            this.data = data;
        }
    }
}
