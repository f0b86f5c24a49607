/*
 * Parses the first argument as a command, checks the argument count for it and hands the work to
 * Communicator, which holds the customer list. Main returns 0 on success and 1 on a usage error,
 * an unknown customer or login, or any exception. add and update build a CustomerTimeZone from
 * positional arguments through ToCustomer, with logins following in groups of three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using TimeViewer.Models;

namespace TimeViewer
{
    /// <summary>
    /// Runs one command on the customer list in the working folder.
    /// </summary>
    static class Program
    {
        const string Usage = @"usage: TimeViewer <command>
  list
  add <customer> <zoneId> <zoneName> [<ip> <username> <password>]...
  update <oldCustomer> <customer> <zoneId> <zoneName> [<ip> <username> <password>]...
  delete <customer>
  connect <customer> <ip>
  grant";

        public static int Main(string[] args)
        {
            // Mono's CryptoConfig has no algorithm for the aes256-cbc URL that Communicator.Encrypt writes.
            CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url);
            // With no arguments command is null, so no branch matches and the usage text is
            // printed.
            string command = args.Length > 0 ? args[0] : null;
            try
            {
                if (command == "list" && args.Length == 1)
                    List();
                else if (command == "add" && args.Length >= 4 && (args.Length - 4) % 3 == 0)
                    Communicator.SaveToXml(true, ToCustomer(args, 1));
                else if (command == "update" && args.Length >= 5 && (args.Length - 5) % 3 == 0)
                    Communicator.UpdateXml(ToCustomer(args, 2), args[1]);
                else if (command == "delete" && args.Length == 2)
                    Communicator.SaveToXml(false, new CustomerTimeZone { Customer = args[1] });
                else if (command == "connect" && args.Length == 3)
                    return Connect(args[1], args[2]);
                else if (command == "grant" && args.Length == 1)
                    Communicator.AddFileSecurity();
                else
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static void List()
        {
            foreach (CustomerTimeZone customer in Communicator.RetrieveFromXml())
            {
                Console.WriteLine("{0}\t{1}\t{2}", customer.Customer, customer.ZoneId, customer.ZoneName);
                // RDPInfos is null for a customer added without logins, see ToCustomer; passwords
                // are never printed.
                if (customer.RDPInfos != null)
                    foreach (MstscInfo login in customer.RDPInfos)
                        Console.WriteLine("\t{0}\t{1}", login.Ip, login.Username);
            }
        }

        /// <summary>
        /// Reads customer, zone id, zone name and then the logins in threes from args[start] on.
        /// </summary>
        static CustomerTimeZone ToCustomer(string[] args, int start)
        {
            // With no triples after the zone name the list is null, not empty: for start 1 and 4
            // args, 4 > 4 is false and the loop below never runs.
            IList<MstscInfo> logins = args.Length > start + 3 ? new List<MstscInfo>() : null;
            for (int i = start + 3; i < args.Length; i += 3)
                logins.Add(new MstscInfo { Ip = args[i], Username = args[i + 1], Password = args[i + 2] });
            return new CustomerTimeZone { Customer = args[start], ZoneId = args[start + 1], ZoneName = args[start + 2], RDPInfos = logins };
        }

        static int Connect(string customer, string ip)
        {
            // Several entries may share a customer name, so every one of them is searched.
            List<CustomerTimeZone> entries = Communicator.RetrieveFromXml().Where(c => c.Customer == customer).ToList();
            if (entries.Count == 0)
            {
                Console.Error.WriteLine("No customer named {0}.", customer);
                return 1;
            }
            // The first exact Ip match wins, taken in entry order and then login order.
            MstscInfo login = entries.Where(c => c.RDPInfos != null).SelectMany(c => c.RDPInfos).FirstOrDefault(l => l.Ip == ip);
            if (login == null)
            {
                Console.Error.WriteLine("{0} has no remote desktop login for {1}.", customer, ip);
                return 1;
            }
            Communicator.ConnectToRemote(login);
            return 0;
        }
    }
}
