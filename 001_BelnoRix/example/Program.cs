/*
 * Command-line driver for UpdateClient. With one argument it prints the project list read from
 * that address. With two it fetches the update list for a project and prints the result, and on
 * success it runs the update and prints each progress pair.
 */
using System;
using System.Threading;

namespace BelnoRix
{
    class Program
    {
        // ftp://HOST:PORT/ lists the projects; http://HOST:PORT/ PROJECT updates Program/ from that project
        static void Main(string[] args)
        {
            if (args.Length == 1)
            {
                string[] projects = UpdateClient.GetProjectList(args[0]);
                Console.WriteLine(projects == null ? "null" : string.Join(Environment.NewLine, projects));
                return;
            }
            UpdateClient client = new UpdateClient();
            UpdateClient.RST_GetUpdateList rst = client.GetUpdateList(args[0], args[1]);
            Console.WriteLine(rst);
            if (rst != UpdateClient.RST_GetUpdateList.SUCCESS)
            {
                return;
            }
            client.StartUpdate((entire, part) => Console.WriteLine(entire + "% " + part + "%"));
            // Polls isUpdate every 100 ms so Main does not return while the client still reports
            // an update in progress.
            while (client.isUpdate)
            {
                Thread.Sleep(100);
            }
        }
    }
}
