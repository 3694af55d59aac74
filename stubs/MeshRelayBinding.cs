// Stand-in for the transport behind NetPeerTcpBinding (the Windows peer channel): a WCF
// binding, scheme net.p2p, whose transport carries each encoded message through the
// mesh relay (Relay) to every node of the same mesh (uri and mesh password), the
// sender included. Only the members that the WCF runtime calls do any work.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeshRelay
{
    public class MeshRelayBinding : Binding
    {
        BinaryMessageEncodingBindingElement encoding = new BinaryMessageEncodingBindingElement();
        MeshRelayTransport transport = new MeshRelayTransport();

        /// <summary>
        /// The binding to use for the mesh: the relay binding when the setting
        /// MESH_RELAY (host:port) names a relay, else the given binding itself.
        /// </summary>
        public static Binding Create(NetPeerTcpBinding binding, string meshPassword)
        {
            string relay = Environment.GetEnvironmentVariable("MESH_RELAY");
            if (String.IsNullOrEmpty(relay)) return binding;
            MeshRelayBinding b = new MeshRelayBinding();
            binding.ReaderQuotas.CopyTo(b.encoding.ReaderQuotas);
            b.transport.MaxReceivedMessageSize = binding.MaxReceivedMessageSize;
            b.transport.Address = relay;
            b.transport.MeshPassword = meshPassword;
            b.transport.Encoder = b.encoding.CreateMessageEncoderFactory().Encoder;
            return b;
        }

        public override string Scheme { get { return "net.p2p"; } }

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection(new BindingElement[] { encoding, transport });
        }
    }

    class MeshRelayTransport : TransportBindingElement
    {
        public string Address;
        public string MeshPassword;
        public MessageEncoder Encoder;

        public override string Scheme { get { return "net.p2p"; } }
        public override BindingElement Clone() { return (BindingElement)MemberwiseClone(); }
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IOutputChannel); }
        public override bool CanBuildChannelListener<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IInputChannel); }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return (IChannelFactory<TChannel>)(object)new MeshFactory(this, context);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)(object)new MeshListener(this, context);
        }

        /// <summary>
        /// Connect to the relay and name the mesh; role 'L' listens, 'S' sends.
        /// </summary>
        public BinaryReader Connect(char role, Uri uri, out BinaryWriter writer)
        {
            string[] hostport = Address.Split(':');
            NetworkStream stream = new TcpClient(hostport[0], int.Parse(hostport[1])).GetStream();
            writer = new BinaryWriter(stream);
            Relay.WriteFrame(writer, Encoding.UTF8.GetBytes(role + uri.GetLeftPart(UriPartial.Path) + "\n" + MeshPassword));
            return new BinaryReader(stream);
        }

        /// <summary>
        /// Run work on its own thread; the callback goes to context when there is one.
        /// </summary>
        public static IAsyncResult Run<T>(Func<T> work, AsyncCallback callback, object state, SynchronizationContext context)
        {
            Task<T> task = Task.Factory.StartNew(s => work(), state, TaskCreationOptions.LongRunning);
            if (callback != null)
                task.ContinueWith(t => { if (context != null) context.Post(s => callback(t), null); else callback(t); });
            return task;
        }
    }

    class MeshFactory : ChannelFactoryBase<IOutputChannel>
    {
        MeshRelayTransport transport;

        public MeshFactory(MeshRelayTransport transport, BindingContext context) : base(context.Binding) { this.transport = transport; }
        protected override IOutputChannel OnCreateChannel(EndpointAddress address, Uri via) { return new MeshOutputChannel(this, transport, address, via); }
        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotImplementedException(); }
    }

    class MeshOutputChannel : ChannelBase, IOutputChannel
    {
        MeshRelayTransport transport;
        BinaryWriter writer;

        public MeshOutputChannel(ChannelManagerBase manager, MeshRelayTransport transport, EndpointAddress address, Uri via) : base(manager)
        {
            this.transport = transport;
            RemoteAddress = address;
            Via = via;
        }

        public EndpointAddress RemoteAddress { get; private set; }
        public Uri Via { get; private set; }
        protected override void OnOpen(TimeSpan timeout) { transport.Connect('S', Via, out writer); }
        protected override void OnClose(TimeSpan timeout) { if (writer != null) writer.Close(); }
        protected override void OnAbort() { OnClose(TimeSpan.Zero); }
        public void Send(Message message) { Send(message, DefaultSendTimeout); }

        public void Send(Message message, TimeSpan timeout)
        {
            MemoryStream frame = new MemoryStream();
            transport.Encoder.WriteMessage(message, frame);
            Relay.WriteFrame(writer, frame.ToArray());
        }

        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        public void EndSend(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Keeps the received messages and hands out one input channel at a time, so that a
    /// channel that WCF closes (for example when a receive times out) loses nothing.
    /// </summary>
    class MeshListener : ChannelListenerBase<IInputChannel>
    {
        MeshRelayTransport transport;
        Uri uri;
        BinaryWriter writer;
        ManualResetEvent closed = new ManualResetEvent(false);
        public AutoResetEvent free = new AutoResetEvent(true);
        public BlockingCollection<Message> queue = new BlockingCollection<Message>();
        public SynchronizationContext context;

        public MeshListener(MeshRelayTransport transport, BindingContext context) : base(context.Binding)
        {
            this.transport = transport;
            uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
        }

        public override Uri Uri { get { return uri; } }

        protected override void OnOpen(TimeSpan timeout)
        {
            // service calls run on the opener's (UI) thread, as WCF does on Windows
            context = SynchronizationContext.Current;
            BinaryReader reader = transport.Connect('L', uri, out writer);
            new Thread(() => Receive(reader)) { IsBackground = true }.Start();
        }

        void Receive(BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    byte[] frame = Relay.ReadFrame(reader);
                    if (frame.Length <= transport.MaxReceivedMessageSize)
                        queue.Add(transport.Encoder.ReadMessage(new MemoryStream(frame), int.MaxValue, transport.Encoder.ContentType));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return MeshRelayTransport.Run(() => WaitHandle.WaitAny(new WaitHandle[] { closed, free }) == 1 ? new MeshInputChannel(this) : null, callback, state, null);
        }

        protected override IInputChannel OnEndAcceptChannel(IAsyncResult result) { return ((Task<MeshInputChannel>)result).Result; }

        protected override void OnClose(TimeSpan timeout)
        {
            closed.Set();
            if (writer != null) writer.Close();
        }

        protected override void OnAbort() { OnClose(TimeSpan.Zero); }
        protected override IInputChannel OnAcceptChannel(TimeSpan timeout) { throw new NotImplementedException(); }
        protected override bool OnWaitForChannel(TimeSpan timeout) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override bool OnEndWaitForChannel(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotImplementedException(); }
    }

    class MeshInputChannel : ChannelBase, IInputChannel
    {
        MeshListener listener;

        public MeshInputChannel(MeshListener listener) : base(listener) { this.listener = listener; }
        public EndpointAddress LocalAddress { get { return new EndpointAddress(listener.Uri); } }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            int wait = timeout >= TimeSpan.FromMilliseconds(int.MaxValue) ? Timeout.Infinite : (int)timeout.TotalMilliseconds;
            return MeshRelayTransport.Run(() => { Message m; listener.queue.TryTake(out m, wait); return m; }, callback, state, listener.context);
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            message = ((Task<Message>)result).Result;
            return message != null;
        }

        protected override void OnClose(TimeSpan timeout) { listener.free.Set(); }
        protected override void OnAbort() { OnClose(TimeSpan.Zero); }
        protected override void OnOpen(TimeSpan timeout) { }
        public Message Receive() { throw new NotImplementedException(); }
        public Message Receive(TimeSpan timeout) { throw new NotImplementedException(); }
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotImplementedException(); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        public Message EndReceive(IAsyncResult result) { throw new NotImplementedException(); }
        public bool TryReceive(TimeSpan timeout, out Message message) { throw new NotImplementedException(); }
        public bool WaitForMessage(TimeSpan timeout) { throw new NotImplementedException(); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        public bool EndWaitForMessage(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotImplementedException(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotImplementedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotImplementedException(); }
    }
}
