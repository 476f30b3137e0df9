/*
 * Command-line front end for the installer's custom actions. The first argument picks bind, show
 * or remove, and the remaining arguments are passed on in order as port, certificate file and
 * password.
 */
using System;
using IXVEVO.Hinch.Server.InstallerConfiguration;

namespace IXVEVO.Hinch.Server.InstallerExample
{
    // Does the installer's part: calls the custom actions with the command line's values.
    public class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments the switch gets an empty string and falls through to the default
            // usage message.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "bind":
                    CustomActions.BindCertificate(args[1], args[2], args[3]);
                    break;
                case "show":
                    Console.WriteLine(new CustomActions().GetBindedCertificate(args[1]));
                    break;
                case "remove":
                    new CustomActions().RemoveCommandExecute(args[1]);
                    break;
                default:
                    Console.WriteLine("usage: bind <port> <pfx> <password> | show <port> | remove <port>");
                    break;
            }
        }
    }
}
