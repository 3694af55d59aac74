using System.ServiceModel;

namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// The operations every member of the meeting mesh receives.
    /// A peer mesh only carries one way operations.
    /// </summary>
    [ServiceContract]
    public interface IMeeting
    {
        [OperationContract(IsOneWay = true)]
        void ShareVideo(string userid, string channelid, byte[] data);

        [OperationContract(IsOneWay = true)]
        void ShareAudio(string userid, string channelid, byte[] data);

        [OperationContract(IsOneWay = true)]
        void FinishedTransmission(string userid, string channelid);

        [OperationContract(IsOneWay = true)]
        void Joined(string userid);

        [OperationContract(IsOneWay = true)]
        void JoinedResponse(string userid);

        [OperationContract(IsOneWay = true)]
        void LeftMeeting(string userid);

        [OperationContract(IsOneWay = true)]
        void SendText(string userid, string text);

        [OperationContract(IsOneWay = true)]
        void SendFileData(string userid, string fileid, byte[] data);

        [OperationContract(IsOneWay = true)]
        void EndFile(string userid, string fileid);

        [OperationContract(IsOneWay = true)]
        void StartFile(string userid, string fileid, string filename);
    }

    public interface IMeetingClient : IMeeting, IClientChannel
    {
    }
}
