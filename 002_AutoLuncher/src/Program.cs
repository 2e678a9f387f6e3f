/*
 * Starts a Communicator on the host and port given as arguments, then keeps the process alive
 * indefinitely.
 */
using System;
using System.Threading;

namespace AutoLuncher
{
    class Program
    {
        static void Main(string[] args)
        {
            Communicator communicator = new Communicator(args[0], int.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(communicator);
        }
    }
}
