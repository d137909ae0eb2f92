/*
 * Stand-in for the client System.ServiceModel.NetNamedPipeBinding (package
 * System.ServiceModel.NetNamedPipe), which is not served for .NET and fails at CreateChannel on
 * Mono. ChannelFactory<T> builds from it a request channel that carries each call over the local
 * pipe of the CoreWCF pipe host stand-in (wire format: PipeWire.cs). OpenTimeout bounds the
 * connect, the call's timeout (SendTimeout) bounds the whole call, ReceiveTimeout also bounds the
 * wait for the reply, CloseTimeout bounds closing. A one-way call returns once the host has read
 * it. The same source builds on .NET's WCF client (System.ServiceModel.Primitives) and on Mono's
 * System.ServiceModel.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using NetNamedPipe;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public override string Scheme
        {
            get { return "net.pipe"; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            // WCF's NetNamedPipeBinding uses binary message encoding; this stub pairs text
            // encoding with its own pipe transport, which carries no WCF framing or security.
            return new BindingElementCollection(new BindingElement[] { new TextMessageEncodingBindingElement(), new PipeTransportBindingElement() });
        }

        private sealed class PipeTransportBindingElement : TransportBindingElement
        {
            public override string Scheme
            {
                get { return "net.pipe"; }
            }

            public override BindingElement Clone()
            {
                return new PipeTransportBindingElement();
            }

            public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
            {
                // Only request channels can be built here, whereas WCF's named pipe transport
                // builds duplex session channels, so a contract needing sessions or callbacks
                // cannot be served by this stub.
                return typeof(TChannel) == typeof(IRequestChannel);
            }

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                if (!CanBuildChannelFactory<TChannel>(context))
                {
                    throw new ArgumentException("The named pipe binding builds only IRequestChannel.");
                }
                return (IChannelFactory<TChannel>)(object)new PipeChannelFactory(context.Binding);
            }
        }

        private sealed class PipeChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            public PipeChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts)
            {
            }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                return new PipeRequestChannel(this, address, via ?? address.Uri);
            }

            protected override void OnOpen(TimeSpan timeout)
            {
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => { }, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                End(result);
            }

            public TimeSpan OpenTimeout
            {
                get { return DefaultOpenTimeout; }
            }

            public TimeSpan ReceiveTimeout
            {
                get { return DefaultReceiveTimeout; }
            }
        }

        private sealed class PipeRequestChannel : ChannelBase, IRequestChannel
        {
            private readonly PipeChannelFactory _factory;
            private readonly EndpointAddress _address;
            private readonly Uri _via;

            public PipeRequestChannel(PipeChannelFactory factory, EndpointAddress address, Uri via) : base(factory)
            {
                _factory = factory;
                _address = address;
                _via = via;
            }

            public EndpointAddress RemoteAddress
            {
                get { return _address; }
            }

            public Uri Via
            {
                get { return _via; }
            }

            public Message Request(Message message)
            {
                return Request(message, DefaultSendTimeout);
            }

            public Message Request(Message message, TimeSpan timeout)
            {
                DateTime deadline = DateTime.UtcNow + timeout;
                string action = message.Headers.Action;
                string operation = action.Substring(action.LastIndexOf('/') + 1);

                // Unlike WCF, which sends the whole serialized message, this stub passes only the
                // operation name taken from the Action and the text of each top-level body
                // element; headers are dropped and only flat text arguments are supported.
                XmlDictionaryReader body = message.GetReaderAtBodyContents();
                body.MoveToContent();
                string ns = body.NamespaceURI;
                List<string> arguments = new List<string>();
                if (!body.IsEmptyElement)
                {
                    body.ReadStartElement();
                    body.MoveToContent();
                    while (body.NodeType == XmlNodeType.Element)
                    {
                        if (body.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true")
                        {
                            arguments.Add(null);
                            body.Skip();
                        }
                        else
                        {
                            arguments.Add(body.ReadElementContentAsString());
                        }
                        body.MoveToContent();
                    }
                }

                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeWire.PipeName(_via), PipeDirection.InOut))
                {
                    TimeSpan openTimeout = Min(_factory.OpenTimeout, deadline - DateTime.UtcNow);
                    try
                    {
                        pipe.Connect((int)Math.Max(0, openTimeout.TotalMilliseconds));
                    }
                    catch (TimeoutException e)
                    {
                        throw new EndpointNotFoundException("There was no endpoint listening at " + _via + " within " + openTimeout + ".", e);
                    }
                    catch (System.IO.IOException e)
                    {
                        throw new EndpointNotFoundException("There was no endpoint listening at " + _via + ".", e);
                    }

                    PipeWire.Within(deadline - DateTime.UtcNow, pipe, "Sending " + operation, () => PipeWire.WriteRequest(pipe, operation, arguments.ToArray()));

                    bool replied = false, success = false;
                    string value = null;
                    PipeWire.Within(Min(_factory.ReceiveTimeout, deadline - DateTime.UtcNow), pipe, "The reply to " + operation,
                                    () => replied = PipeWire.ReadReply(pipe, out success, out value));
                    if (!replied)
                    {
                        return null;
                    }
                    if (!success)
                    {
                        // A failure comes back as a plain FaultException holding the host's text,
                        // without the fault code or detail a WCF service would send.
                        throw new FaultException(value);
                    }

                    return Message.CreateMessage(message.Version, action + "Response", new ReplyBody(operation, ns, value));
                }
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
            {
                return BeginRequest(message, DefaultSendTimeout, callback, state);
            }

            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => Request(message, timeout), callback, state);
            }

            public Message EndRequest(IAsyncResult result)
            {
                return ((Task<Message>)result).GetAwaiter().GetResult();
            }

            protected override void OnAbort()
            {
            }

            protected override void OnOpen(TimeSpan timeout)
            {
            }

            protected override void OnClose(TimeSpan timeout)
            {
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => { }, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                End(result);
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => { }, callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                End(result);
            }
        }

        /// <summary>The reply body the contract's formatter reads: {operation}Response holding {operation}Result.</summary>
        private sealed class ReplyBody : BodyWriter
        {
            private readonly string _operation;
            private readonly string _ns;
            private readonly string _value;

            public ReplyBody(string operation, string ns, string value) : base(true)
            {
                _operation = operation;
                _ns = ns;
                _value = value;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(_operation + "Response", _ns);
                if (_value != null)
                {
                    writer.WriteElementString(_operation + "Result", _ns, _value);
                }
                writer.WriteEndElement();
            }
        }

        private static TimeSpan Min(TimeSpan a, TimeSpan b)
        {
            return a < b ? a : b;
        }

        private static IAsyncResult Begin(Action work, AsyncCallback callback, object state)
        {
            return Begin<object>(() => { work(); return null; }, callback, state);
        }

        private static Task<T> Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> task = Task.Factory.StartNew(s => work(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        private static void End(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }
    }
}
