/*
 * Seeds a repository with two generated records and prints what the set then holds. The first
 * argument is the repository folder and must be set before the provider is created. The second
 * argument names both the node and the set. Each summary prints as its UUID and record type.
 */
using BL.RFHooks;
using BL.Utility;
using DB.Interface;
using DB.Service;
using Pritatro.CommonCPS.Server.EntityModel;
using System;
using System.Collections.Generic;

namespace Example
{
    public class Program
    {
        private class Host : IDataAccessHost
        {
            public PACType CurrentPac
            {
                get { return PACType.Portable; }
            }
        }

        public static void Main(string[] args)
        {
            RFHandlerFactory.Instance().RepositoryFolder = args[0];
            var provider = DataServiceHandler.Instance().InitDataProvider(new Host());

            var node = new DBNode(args[1]);
            for (int i = 0; i < 2; i++)
            {
                var record = new Record { UUID = Guid.NewGuid().ToString() };
                // Aliases run "Record 1" and "Record 2" because i starts at 0.
                record.ChildNodesList.Add(new DBField { Name = "Alias", Value = "Record " + (i + 1) });
                node.ChildNodesList.Add(record);
            }
            provider.AddRecords(new List<DBNode> { node }, args[1], "set");

            foreach (var summary in provider.GetSummaryFormSetPool(args[1]))
            {
                Console.WriteLine(summary.UUID + " " + summary.RecordType);
            }
        }
    }
}
