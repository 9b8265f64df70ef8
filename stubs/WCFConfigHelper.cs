// Stand-in for the maker's WCF configuration helper, and for the Windows named-pipe transport
// that Mono lacks: the NetNamedPipeBinding it hands out carries duplex sessions over Unix domain
// sockets, one socket file per net.pipe address in the temp folder. Clients use the same calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading;

namespace FA.CommonUtil
{
    public enum BindingType
    {
        NetPipeBinding
    }

    public static class WCFConfigHelper
    {
        public static string GetEndPointAddress(BindingType bindingType, string hostAddress, string port, string serviceName)
        {
            return string.Format("net.pipe://{0}/{1}/{2}", hostAddress, port, serviceName);
        }

        public static void GetNetPipeBinding(out NetNamedPipeBinding binding)
        {
            binding = new UnixPipeBinding();
        }
    }

    internal class UnixPipeBinding : NetNamedPipeBinding
    {
        static UnixPipeBinding()
        {
            // Mono's WCF blocks pool threads: one per client proxy and per call waiting on a callback.
            int workers, ports;
            // Runs once, before the first binding is made. It raises the process-wide thread-pool
            // minimum to at least 100 worker and 100 I/O threads (a minimum of 8 becomes 100, one
            // of 200 stays 200), something .NET's NetNamedPipeBinding never does.
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 100), Math.Max(ports, 100));
        }

        public override BindingElementCollection CreateBindingElements()
        {
            // Only binary encoding and the socket transport are built. .NET's NetNamedPipeBinding
            // also adds transaction flow and, in its default transport security mode, Windows
            // stream security, and it copies its quotas onto the transport. As a result, the
            // binding's security, transaction and quota settings have no effect here.
            return new BindingElementCollection { new BinaryMessageEncodingBindingElement(), new UnixPipeTransportElement() };
        }
    }

    internal class UnixPipeTransportElement : TransportBindingElement
    {
        public override string Scheme { get { return "net.pipe"; } }

        public override BindingElement Clone()
        {
            return new UnixPipeTransportElement();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return (IChannelFactory<TChannel>)(object)new PipeFactory(context);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            var host = (ServiceHostBase)typeof(ServiceHostBase).GetField("CurrentServiceHostHack", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (host != null)
            {
                // Mono's OnBeginClose tests close_delegate the wrong way round: give it the delegate it means to make.
                FieldInfo closeDelegate = typeof(ServiceHostBase).GetField("close_delegate", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo onClose = typeof(ServiceHostBase).GetMethod("OnClose", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(TimeSpan) }, null);
                closeDelegate.SetValue(host, Delegate.CreateDelegate(typeof(Action<TimeSpan>), host, onClose));
                // Mono's default throttle stops accepting at 10 sessions per host.
                if (host.Description.Behaviors.Find<ServiceThrottlingBehavior>() == null)
                {
                    // Building a listener here also edits the host: a host with no throttle of its
                    // own gets one allowing 1000 calls, sessions and instances. .NET's named-pipe
                    // transport leaves the host's behaviors alone.
                    host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 1000, MaxConcurrentSessions = 1000, MaxConcurrentInstances = 1000 });
                }
            }
            return (IChannelListener<TChannel>)(object)new PipeListener(context, host);
        }

        internal static MessageEncoder CreateEncoder(BindingContext context)
        {
            var element = context.Binding.Elements.Find<MessageEncodingBindingElement>() ?? new BinaryMessageEncodingBindingElement();
            return element.CreateMessageEncoderFactory().Encoder;
        }

        /// <summary>The socket file of a net.pipe address: its host and path, in the temp folder, under the socket path limit.</summary>
        internal static string SocketPath(Uri uri)
        {
            string name = (uri.Host + uri.AbsolutePath).TrimEnd('/').Replace('/', '_');
            string path = Path.Combine(Path.GetTempPath(), "np-" + name);
            if (Encoding.UTF8.GetByteCount(path) > 100)
            {
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
                path = Path.Combine(Path.GetTempPath(), "np-" + BitConverter.ToString(hash).Replace("-", string.Empty));
            }
            return path;
        }

        internal static EndPoint SocketEndPoint(string path)
        {
            Type endPointType = Type.GetType("Mono.Unix.UnixEndPoint, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            return (EndPoint)Activator.CreateInstance(endPointType, path);
        }
    }

    /// <summary>An async result that runs its callback on a pool thread when completed.</summary>
    internal class Pending : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private object result;
        private Exception error;

        internal Pending(AsyncCallback callback, object asyncState)
        {
            this.callback = callback;
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        internal static Pending Run(AsyncCallback callback, object asyncState, Func<object> work)
        {
            var pending = new Pending(callback, asyncState);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { pending.Complete(work()); }
                catch (Exception ex) { pending.Fail(ex); }
            });
            return pending;
        }

        internal void Complete(object value)
        {
            result = value;
            IsCompleted = true;
            done.Set();
            if (callback != null)
            {
                ThreadPool.QueueUserWorkItem(_ => callback(this));
            }
        }

        internal void Fail(Exception ex)
        {
            error = ex;
            Complete(null);
        }

        internal static object End(IAsyncResult asyncResult)
        {
            var pending = (Pending)asyncResult;
            pending.done.WaitOne();
            if (pending.error != null)
            {
                throw pending.error;
            }
            return pending.result;
        }
    }

    internal class PipeFactory : ChannelFactoryBase<IDuplexSessionChannel>
    {
        private readonly MessageEncoder encoder;

        internal PipeFactory(BindingContext context) : base(context.Binding)
        {
            encoder = UnixPipeTransportElement.CreateEncoder(context);
        }

        protected override IDuplexSessionChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new PipeChannel(this, encoder, null, address, via ?? address.Uri);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        /// <summary>
        /// Asynchronous open throws in this stub, as do asynchronous open and close on the listener
        /// and channel below, while .NET's channel managers support both.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }
    }

    internal class PipeListener : ChannelListenerBase<IDuplexSessionChannel>
    {
        private readonly Uri uri;
        private readonly MessageEncoder encoder;
        private readonly ServiceHostBase host;
        private readonly Queue<IDuplexSessionChannel> accepted = new Queue<IDuplexSessionChannel>();
        private readonly Queue<Pending> waiters = new Queue<Pending>();
        private Socket socket;
        private string path;
        private bool closed;

        internal PipeListener(BindingContext context, ServiceHostBase host) : base(context.Binding)
        {
            uri = string.IsNullOrEmpty(context.ListenUriRelativeAddress) ? context.ListenUriBaseAddress : new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
            encoder = UnixPipeTransportElement.CreateEncoder(context);
            this.host = host;
        }

        public override Uri Uri { get { return uri; } }

        protected override void OnOpen(TimeSpan timeout)
        {
            GuardDispatcher();
            path = UnixPipeTransportElement.SocketPath(uri);
            // Any file left at the path is deleted before binding, so a second listener on the
            // same address takes it over. .NET's named-pipe transport fails that second open with
            // AddressAlreadyInUseException instead.
            File.Delete(path);
            socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(UnixPipeTransportElement.SocketEndPoint(path));
            socket.Listen(64);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Mono's dispatcher keeps plain dictionaries: serialize its instance lookup and formatters on one lock.</summary>
        private void GuardDispatcher()
        {
            if (host == null)
            {
                return;
            }
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
            {
                if (channelDispatcher.Listener != this)
                {
                    continue;
                }
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                {
                    DispatchRuntime runtime = endpoint.DispatchRuntime;
                    if (runtime.InstanceContextProvider != null)
                    {
                        runtime.InstanceContextProvider = new LockedProvider(runtime.InstanceContextProvider);
                    }
                    foreach (DispatchOperation operation in runtime.Operations)
                    {
                        operation.Formatter = new LockedFormatter(operation.Formatter, null);
                    }
                    foreach (ClientOperation operation in runtime.CallbackClientRuntime.Operations)
                    {
                        operation.Formatter = new LockedFormatter(null, operation.Formatter);
                    }
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = socket.Accept();
                    var channel = new PipeChannel(this, encoder, client, new EndpointAddress(uri), uri);
                    lock (waiters)
                    {
                        if (waiters.Count > 0)
                        {
                            waiters.Dequeue().Complete(channel);
                        }
                        else
                        {
                            accepted.Enqueue(channel);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // The timeout is ignored in this stub: an accept waits until a client connects or the
            // listener closes. .NET's listener throws TimeoutException when the time runs out.
            var pending = new Pending(callback, state);
            lock (waiters)
            {
                if (accepted.Count > 0)
                {
                    pending.Complete(accepted.Dequeue());
                }
                else if (closed)
                {
                    pending.Complete(null);
                }
                else
                {
                    waiters.Enqueue(pending);
                }
            }
            return pending;
        }

        protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return (IDuplexSessionChannel)Pending.End(result);
        }

        protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout)
        {
            return OnEndAcceptChannel(OnBeginAcceptChannel(timeout, null, null));
        }

        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        protected override void OnClose(TimeSpan timeout)
        {
            lock (waiters)
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                while (waiters.Count > 0)
                {
                    waiters.Dequeue().Complete(null);
                }
            }
            if (socket != null)
            {
                socket.Close();
                File.Delete(path);
            }
        }

        protected override void OnAbort()
        {
            OnClose(TimeSpan.Zero);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }
    }

    /// <summary>One end of a duplex session: length-prefixed encoded messages over a Unix domain socket.</summary>
    internal class PipeChannel : ChannelBase, IDuplexSessionChannel, IDuplexSession
    {
        /// <summary>Held while Mono's dispatcher serializes or deserializes, and while a message is written.</summary>
        internal static readonly object DispatcherLock = new object();

        private readonly MessageEncoder encoder;
        private readonly bool isServer;
        private readonly string id = "urn:uuid:" + Guid.NewGuid();
        private readonly Queue<Message> inbox = new Queue<Message>();
        private readonly Queue<Message> replies = new Queue<Message>();
        private readonly Queue<Pending> waiters = new Queue<Pending>();
        private Socket socket;
        private bool ended;
        private bool endReported;
        private bool closed;
        private string lastRequestAction;

        internal PipeChannel(ChannelManagerBase manager, MessageEncoder encoder, Socket socket, EndpointAddress address, Uri via) : base(manager)
        {
            this.encoder = encoder;
            this.socket = socket;
            isServer = socket != null;
            RemoteAddress = isServer ? new EndpointAddress(EndpointAddress.AnonymousUri) : address;
            LocalAddress = isServer ? address : new EndpointAddress(EndpointAddress.AnonymousUri);
            Via = via;
        }

        public EndpointAddress LocalAddress { get; private set; }
        public EndpointAddress RemoteAddress { get; private set; }
        public Uri Via { get; private set; }
        public IDuplexSession Session { get { return this; } }
        public string Id { get { return id; } }

        protected override TimeSpan DefaultCloseTimeout { get { return TimeSpan.FromSeconds(10); } }
        protected override TimeSpan DefaultOpenTimeout { get { return TimeSpan.FromSeconds(10); } }

        protected override void OnOpen(TimeSpan timeout)
        {
            if (!isServer)
            {
                socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.Connect(UnixPipeTransportElement.SocketEndPoint(UnixPipeTransportElement.SocketPath(Via)));
                }
                catch (SocketException ex)
                {
                    throw new EndpointNotFoundException(string.Format("No endpoint listens at {0}.", Via), ex);
                }
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            try
            {
                var stream = new NetworkStream(socket, false);
                var length = new byte[4];
                while (ReadFully(stream, length))
                {
                    var data = new byte[BitConverter.ToInt32(length, 0)];
                    if (!ReadFully(stream, data))
                    {
                        break;
                    }
                    // Messages are read with no size limit. .NET's transport rejects any message
                    // over the binding's MaxReceivedMessageSize, 65536 bytes by default.
                    Deliver(encoder.ReadMessage(new MemoryStream(data), int.MaxValue));
                }
            }
            catch (Exception)
            {
                // The connection is gone: the session ends.
            }
            lock (inbox)
            {
                ended = true;
                if (waiters.Count > 0)
                {
                    endReported = true;
                    waiters.Dequeue().Complete(null);
                }
                Monitor.PulseAll(inbox);
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count <= 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        private void Deliver(Message message)
        {
            lock (inbox)
            {
                if (isServer && (message.Headers.RelatesTo != null || message.IsFault))
                {
                    // The answer to a two-way callback: only Receive() takes it.
                    replies.Enqueue(message);
                }
                else
                {
                    if (!isServer && message.IsFault && lastRequestAction != null)
                    {
                        // On the client, a fault is given the Action of the last request sent.
                        // .NET's transport does not do this; it delivers headers as received.
                        message.Headers.Action = lastRequestAction;
                    }
                    if (waiters.Count > 0)
                    {
                        waiters.Dequeue().Complete(message);
                    }
                    else
                    {
                        inbox.Enqueue(message);
                    }
                }
                Monitor.PulseAll(inbox);
            }
        }

        public void Send(Message message, TimeSpan timeout)
        {
            if (!isServer && message.Headers.RelatesTo == null)
            {
                lastRequestAction = message.Headers.Action;
            }
            // The timeout is ignored in this stub; .NET's transport throws TimeoutException when a
            // send takes longer.
            var buffer = new MemoryStream();
            buffer.Write(new byte[4], 0, 4);
            lock (DispatcherLock)
            {
                encoder.WriteMessage(message, buffer);
            }
            byte[] data = buffer.ToArray();
            // The first four bytes get the message length in the machine's byte order, so a
            // 300-byte encoded message goes out as 304 bytes. .NET's net.pipe transport frames
            // messages with its own framing protocol instead, so only peers using this binding can
            // connect.
            Array.Copy(BitConverter.GetBytes(data.Length - 4), data, 4);
            try
            {
                lock (encoder)
                {
                    socket.Send(data);
                }
            }
            catch (Exception ex)
            {
                throw new CommunicationObjectAbortedException("The session has ended.", ex);
            }
        }

        public void Send(Message message)
        {
            Send(message, TimeSpan.FromMinutes(1));
        }

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            lock (inbox)
            {
                while (inbox.Count == 0 && !ended)
                {
                    Monitor.Wait(inbox);
                }
                message = TakeOrEnd();
                // At session end this returns false with a null message, and it waits with no
                // limit. In .NET, TryReceive returns true with null at session end and returns
                // false only when the timeout runs out.
                return message != null;
            }
        }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            var pending = new Pending(callback, state);
            lock (inbox)
            {
                if (inbox.Count > 0 || ended)
                {
                    pending.Complete(TakeOrEnd());
                }
                else
                {
                    waiters.Enqueue(pending);
                }
            }
            return pending;
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            message = (Message)Pending.End(result);
            return message != null;
        }

        /// <summary>The next message, or null once at the end of the session; after that the session is gone.</summary>
        private Message TakeOrEnd()
        {
            if (inbox.Count > 0)
            {
                return inbox.Dequeue();
            }
            if (endReported)
            {
                throw new CommunicationObjectAbortedException("The session has ended.");
            }
            endReported = true;
            return null;
        }

        public Message Receive(TimeSpan timeout)
        {
            DateTime deadline = timeout >= TimeSpan.FromDays(1) ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (inbox)
            {
                // Unlike .NET's Receive, which returns the next incoming message, this one takes
                // only messages Deliver put in the reply queue, which happens only on the server.
                // It also throws, rather than returning null, once the session has ended.
                while (replies.Count == 0)
                {
                    if (ended)
                    {
                        throw new CommunicationObjectAbortedException("The session has ended.");
                    }
                    TimeSpan left = deadline == DateTime.MaxValue ? TimeSpan.FromSeconds(1) : deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No reply came in time.");
                    }
                    Monitor.Wait(inbox, left);
                }
                return replies.Dequeue();
            }
        }

        public Message Receive()
        {
            return Receive(TimeSpan.FromMinutes(1));
        }

        protected override void OnClose(TimeSpan timeout)
        {
            lock (inbox)
            {
                if (closed || socket == null)
                {
                    return;
                }
                closed = true;
            }
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // Already gone.
            }
            socket.Close();
        }

        protected override void OnAbort()
        {
            OnClose(TimeSpan.Zero);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }

        #region Not called by Mono's WCF
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public Message EndReceive(IAsyncResult result) { throw new NotSupportedException(); }
        public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndSend(IAsyncResult result) { throw new NotSupportedException(); }
        public void CloseOutputSession() { throw new NotSupportedException(); }
        public void CloseOutputSession(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginCloseOutputSession(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginCloseOutputSession(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndCloseOutputSession(IAsyncResult result) { throw new NotSupportedException(); }
        #endregion
    }

    internal class LockedFormatter : IDispatchMessageFormatter, IClientMessageFormatter
    {
        private readonly IDispatchMessageFormatter dispatch;
        private readonly IClientMessageFormatter client;

        internal LockedFormatter(IDispatchMessageFormatter dispatch, IClientMessageFormatter client)
        {
            this.dispatch = dispatch;
            this.client = client;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            lock (PipeChannel.DispatcherLock) { dispatch.DeserializeRequest(message, parameters); }
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            lock (PipeChannel.DispatcherLock) { return dispatch.SerializeReply(messageVersion, parameters, result); }
        }

        public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
        {
            lock (PipeChannel.DispatcherLock) { return client.SerializeRequest(messageVersion, parameters); }
        }

        public object DeserializeReply(Message message, object[] parameters)
        {
            lock (PipeChannel.DispatcherLock) { return client.DeserializeReply(message, parameters); }
        }
    }

    internal class LockedProvider : IInstanceContextProvider
    {
        private readonly IInstanceContextProvider inner;

        internal LockedProvider(IInstanceContextProvider inner)
        {
            this.inner = inner;
        }

        public InstanceContext GetExistingInstanceContext(Message message, IContextChannel channel)
        {
            lock (PipeChannel.DispatcherLock) { return inner.GetExistingInstanceContext(message, channel); }
        }

        public void InitializeInstanceContext(InstanceContext instanceContext, Message message, IContextChannel channel)
        {
            lock (PipeChannel.DispatcherLock) { inner.InitializeInstanceContext(instanceContext, message, channel); }
        }

        public bool IsIdle(InstanceContext instanceContext)
        {
            lock (PipeChannel.DispatcherLock) { return inner.IsIdle(instanceContext); }
        }

        public void NotifyIdle(InstanceContextIdleCallback callback, InstanceContext instanceContext)
        {
            lock (PipeChannel.DispatcherLock) { inner.NotifyIdle(callback, instanceContext); }
        }
    }
}
