using System;
using SocketIOClient;

namespace AutoLuncher
{
    class Communicator
    {
        Client client;

        public Communicator(string ip, int port)
        {
            string server_url = string.Format("http://{0}:{1}/", ip, port);
            client = new Client(server_url);

            // client 의 이벤트 설정. 일종의 이벤트 처리기 라고 보면 된다.
            client.Opened += SocketOpenned;
            client.Message += ReceiveMessage;
            client.SocketConnectionClosed += SocketClosed;
            client.Error += SocketError;

            // 커스텀 이벤트 중, message 이벤트 발생 시 동작 방식.
            // 파라미터는 IMessage
            client.On("message", (msg) =>
            {
                ReceiveMsg(msg);

            });

            // 서버에 연결.
            client.Connect();
        }

        private void ReceiveMsg(SocketIOClient.Messages.IMessage obj)
        {
            string msg = obj.MessageText;
            switch (msg)
            {
                case "on":
                    {
                        SystemController.QuitSystem();
                    }
                    break;

                case "re":
                    {
                        SystemController.ResetSystem();
                    }
                    break;
            }
        }

        // 종료자.
        ~Communicator()
        {
            // 서버와 연결을 종료한다.
            client.Close();

        }
        #region SocketController
        /// <summary>
        /// Socket 통신에서 에러가 발생하면 동작하는 메소드.
        /// </summary>
        private void SocketError(object sender, SocketIOClient.ErrorEventArgs e)
        {
        }
        /// <summary>
        /// Socket 통신이 끝나면 동작하는 메소드. (SocketConnectionClosed)
        /// </summary>
        private void SocketClosed(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Socket 통신을 시작하면 동작하는 메소드. (Openned)
        /// </summary>
        private void SocketOpenned(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Socket 통신에서 메시지가 오면 동작하는 메소드 (Message)
        /// </summary>
        private void ReceiveMessage(object sender, MessageEventArgs e)
        {
        }
        #endregion
    }
}
