// Stand-in for the socket.io client library the launcher was written against; hands on to the NuGet package SocketIOClient.
using System;
using System.Threading.Tasks;
using SocketIOClient.Messages;

namespace SocketIOClient
{
    /// <summary>
    /// Empty in this stub, unlike the library's MessageEventArgs and ErrorEventArgs, which carry
    /// the received message and the error details.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
    }

    public class ErrorEventArgs : EventArgs
    {
    }

    public class Client
    {
        SocketIO io;

        public event EventHandler Opened;
        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler SocketConnectionClosed;
        public event EventHandler<ErrorEventArgs> Error;

        public Client(string url)
        {
            io = new SocketIO(new Uri(url));
            io.OnConnected += (s, e) => Opened?.Invoke(this, e);
            io.OnDisconnected += (s, e) => SocketConnectionClosed?.Invoke(this, EventArgs.Empty);
            io.OnError += (s, e) => Error?.Invoke(this, new ErrorEventArgs());
            io.OnAny((name, ctx) =>
            {
                Message?.Invoke(this, new MessageEventArgs());
                return Task.CompletedTask;
            });
        }

        public void On(string eventName, Action<IMessage> action)
        {
            io.On(eventName, ctx =>
            {
                action(new TextMessage(ctx.GetValue<string>(0)));
                return Task.CompletedTask;
            });
        }

        public void Connect()
        {
            io.ConnectAsync().Wait();
        }

        public void Close()
        {
            io.DisconnectAsync().Wait();
        }

        record TextMessage(string MessageText) : IMessage;
    }
}

namespace SocketIOClient.Messages
{
    public interface IMessage
    {
        string MessageText { get; }
    }
}
