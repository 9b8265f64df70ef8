/*
 * Exercises engineering, logging, network scan and persistency services through a Client. NewPlant
 * builds a project with a gateway gw and devices d1 and d2 at addresses 5 and 6 on channel ch1.
 * The engineering, logger and scan tests use it, the logger test as the source of audit entries.
 * Edits, scans and cancellations are checked against the callbacks and results the host returns.
 * The persistency test loads its own device pt1 instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.FdtFacilitation;
using FAService;
using FAService.FaultContracts;
using Fdt.Dtm.Network;
using Xunit;

namespace Fdt1DtmHost.Tests
{
    public class ProjectTests
    {
        /// <summary>A project with a gateway and two devices on its channel ch1.</summary>
        private static Guid NewPlant(Client client, IFAEngineeringServices engineering)
        {
            // Each call creates a new project, so the fixed tags gw, d1 and d2 appear once per
            // project.
            Guid projectId = engineering.CreateNewProject(client.SessionId).ProjectId;
            // Each Begin/End pair runs synchronously; every item gets a new GUID, the protocol
            // named HART and the given address.
            Action<string, string, string, string> add = (parent, channel, child, address) => engineering.EndAddProjectItem(engineering.BeginAddProjectItem(client.SessionId, projectId,
                parent, channel, child, "Label of " + child, new ProtocolInfo { Name = "HART" }, Guid.NewGuid(), false, false, new AddressInfo { Address = address }, null, null));
            // The gateway is added at the root, with no parent, channel or address.
            add(null, null, "gw", null);
            add("gw", "ch1", "d1", "5");
            add("gw", "ch1", "d2", "6");
            return projectId;
        }

        [Fact]
        public void EngineeringEditsProjectsAndTellsTheClient()
        {
            using (var client = new Client())
            {
                var engineering = client.Open<IFAEngineeringServices>("FAEngineeringServices");
                engineering.Initialize(client.SessionId);
                Guid projectId = NewPlant(client, engineering);
                // RenameProject answers true on success; the name is used again in
                // EngineeringFaultsForATakenLabelAndAnUnknownProject.
                Assert.True(engineering.RenameProject(client.SessionId, projectId, "Plant"));
                foreach (string tag in new[] { "gw", "d1", "d2" })
                {
                    // An added event must arrive for each of the three tags in this project.
                    client.Callbacks.WaitFor("OnProjectItemAdded", a => (Guid)a[0] == projectId && ((ProjectItem)a[2]).UniqueDeviceTag == tag);
                }

                Assert.Equal("Label of d1", engineering.GetProjectItem(client.SessionId, "d1").Label);
                Assert.Equal(new[] { "ch1" }, engineering.GetChannelInfos(client.SessionId, "gw").ChannelIds);
                // The list passes d2 before d1, and d2 then reports address 1, replacing the 6 it
                // was added with.
                engineering.EndSetAddress(engineering.BeginSetAddress(client.SessionId, "gw", "ch1", new List<string> { "d2", "d1" }, Guid.NewGuid(), null, null));
                Assert.Equal("1", engineering.GetProjectItem(client.SessionId, "d2").Address);
                engineering.UpdateAddressInfo(client.SessionId, "d1", new AddressInfo { Address = "9" });
                // Setting an explicit address must raise a modified event carrying the new
                // address.
                client.Callbacks.WaitFor("OnProjectItemModified", a => ((ProjectItem)a[2]).UniqueDeviceTag == "d1" && ((ProjectItem)a[2]).Address == "9");
                engineering.RenameDtm(client.SessionId, projectId, "d1", "Renamed");
                // Matches on the label alone, whatever the tag.
                client.Callbacks.WaitFor("OnProjectItemModified", a => ((ProjectItem)a[2]).Label == "Renamed");
                engineering.EndRemoveProjectItem(engineering.BeginRemoveProjectItem(client.SessionId, projectId, "d2", Guid.NewGuid(), null, null));
                // The removed event carries the project id and the tag d2.
                client.Callbacks.WaitFor("OnProjectItemRemoved", a => (Guid)a[0] == projectId && (string)a[1] == "d2");

                Assert.True(engineering.EndSaveProject(engineering.BeginSaveProject(client.SessionId, projectId, null, null)));
                // SaveAs returns a new project id; the copy is then unloaded.
                Guid copyId = engineering.EndSaveProjectAs(engineering.BeginSaveProjectAs(client.SessionId, projectId, "Plant copy", null, null));
                Assert.NotEqual(projectId, copyId);
                Assert.True(engineering.UnloadProject(client.SessionId, copyId));
            }
        }

        [Fact]
        public void LoggerReceivesTheBLAuditAndTraceEntries()
        {
            using (var client = new Client())
            {
                // A closed logger channel with this session must not cause errors when entries are
                // later sent.
                Client.Ended<IFALoggerServices>("FALoggerServices", ended => ended.Initialize(client.SessionId));
                client.Open<IFALoggerServices>("FALoggerServices").Initialize(client.SessionId);
                var engineering = client.Open<IFAEngineeringServices>("FAEngineeringServices");
                engineering.Initialize(client.SessionId);
                // Building the plant runs inside HostLog so errors in delivering log entries show
                // up in the captured text.
                string log = Client.HostLog(() => NewPlant(client, engineering));
                // The audit message is built from the device label given in NewPlant.
                client.Callbacks.WaitFor("BLAuditTrailLogReceived", a => (string)a[0] == "d1" && (string)a[1] == "Device Label of d1 added");
                Assert.DoesNotContain("[Error] FA.ServiceClients", log);
                // Loading a device under the project tag d1 must produce the trace entry for the
                // load.
                client.LoadDevice("d1");
                client.Callbacks.WaitFor("BLTraceLogReceived", a => (string)a[0] == "d1" && (string)a[1] == "Instance loaded");
            }
        }

        [Fact]
        public void EngineeringFaultsForATakenLabelAndAnUnknownProject()
        {
            using (var client = new Client())
            {
                var engineering = client.Open<IFAEngineeringServices>("FAEngineeringServices");
                engineering.Initialize(client.SessionId);
                Guid first = engineering.CreateNewProject(client.SessionId).ProjectId;
                Guid second = engineering.CreateNewProject(client.SessionId).ProjectId;
                Assert.True(engineering.RenameProject(client.SessionId, first, "Taken"));
                // Saving another project under a taken label faults with FASaveProjectFault naming
                // that label.
                var taken = Assert.Throws<FaultException<FASaveProjectFault>>(() => engineering.EndSaveProjectAs(engineering.BeginSaveProjectAs(client.SessionId, second, "Taken", null, null)));
                Assert.Equal("Taken", taken.Detail.ProjectLabel);
                // An unknown project id faults with FAOperationFault instead of returning false.
                var unknown = Assert.Throws<FaultException<FAOperationFault>>(() => engineering.UnloadProject(client.SessionId, Guid.NewGuid()));
                Assert.Contains("There is no project", unknown.Detail.ErrorInfo.Description);
            }
        }

        [Fact]
        public void ScanListsTheDevicesOnAChannelAndCanBeCancelled()
        {
            using (var client = new Client())
            {
                var engineering = client.Open<IFAEngineeringServices>("FAEngineeringServices");
                engineering.Initialize(client.SessionId);
                Guid projectId = NewPlant(client, engineering);
                var scan = client.Open<IFANetworkScanService>("FAScanService");
                scan.Initialize(client.SessionId);

                List<FADeviceScanInfo> found = scan.EndScan(scan.BeginScan(client.SessionId, Guid.NewGuid(), projectId, new List<string> { "ch1" }, "gw", true, null, null));
                // The scan lists both devices on ch1 in this order, with the addresses they were
                // added with.
                Assert.Equal(new[] { "d1:5", "d2:6" }, found.Select(d => d.UniqueDeviceTag + ":" + d.Address));
                FADeviceScanInfo status = scan.EndStatusUpdate(scan.BeginStatusUpdate(client.SessionId, Guid.NewGuid(), projectId, "d2", null, null)).Single();
                // d2 was never connected, so its single status entry is Disconnected.
                Assert.Equal(Fdt.Dtm.DeviceStatus.Disconnected, status.Status);

                // The cancel goes through a second, initialized channel, using the same
                // transaction id as the pending scan.
                var canceller = client.Open<IFANetworkScanService>("FAScanService");
                canceller.Initialize(client.SessionId);
                Guid transactionId = Guid.NewGuid();
                IAsyncResult running = scan.BeginScan(client.SessionId, transactionId, projectId, new List<string> { "ch1" }, "gw", true, null, null);
                canceller.CancelScan(transactionId);
                // Unlike a cancelled command, which returns Succeeded false, a cancelled scan ends
                // in an FAOperationCancelledFault.
                Assert.Throws<FaultException<FAOperationCancelledFault>>(() => scan.EndScan(running));
            }
        }

        [Fact]
        public void PersistencySavesAndFindsRecords()
        {
            using (var client = new Client())
            {
                const string tag = "pt1";
                var devices = client.LoadDevice(tag);
                // Links the tag to the key bl-pt1, which the record queries below use.
                devices.AddBLInstanceInfo(client.SessionId, new BLInstanceInfo { BLKey = "bl-pt1", UniqueDeviceTag = tag });
                var persistency = client.Open<IFAPersistency>("FAPersistency");
                persistency.Initialize(client.SessionId);
                // Before anything is saved, the state is INIT.
                Assert.Equal(PersistentDataState.INIT, persistency.GetPersistentDataState(client.SessionId, tag));

                foreach (string name in new[] { "first", "second" })
                {
                    // Each record holds one byte, the first character of its name: 'f' for first
                    // and 's' for second.
                    persistency.EndSaveData(persistency.BeginSaveData(client.SessionId, tag, name, new FAPersistentData { Data = new[] { (byte)name[0] } }, InstanceDataType.InstanceData, null, null, null));
                }
                Assert.Equal(PersistentDataState.SAVED, persistency.GetPersistentDataState(client.SessionId, tag));
                List<PersistentDataRecord> records = persistency.EndGetRecordInfosForDevice(persistency.BeginGetRecordInfosForDevice(client.SessionId, "bl-pt1", Guid.NewGuid(), null, null)).Records;
                // Records come back in the order they were saved.
                Assert.Equal(new[] { "first", "second" }, records.Select(r => r.RecordName));
                // Querying by device type must find exactly the two records just saved.
                Assert.Equal(2, persistency.EndGetRecordInfosForDeviceType(persistency.BeginGetRecordInfosForDeviceType(client.SessionId, Client.PressureType, Guid.NewGuid(), null, null)).Records.Count);
                Assert.Equal("first", persistency.GetDataRecordByRecordId(client.SessionId, "bl-pt1", records[0].RecordId).RecordName);
                // GetPersistentData returns the latest save, 's' from second.
                Assert.Equal(new[] { (byte)'s' }, persistency.GetPersistentData(client.SessionId, tag));
                // ReadData fetches a given record by id, here the first with 'f'.
                Assert.Equal(new[] { (byte)'f' }, persistency.ReadData(client.SessionId, tag, "bl-pt1", records[0].RecordId, InstanceDataType.InstanceData, FAFdtVersion.Fdt1).Data);

                devices.RemoveBLInstanceInfo(client.SessionId, "bl-pt1");
                // After the key is removed, querying records by it faults.
                Assert.Throws<FaultException<FAOperationFault>>(() => persistency.EndGetRecordInfosForDevice(persistency.BeginGetRecordInfosForDevice(client.SessionId, "bl-pt1", Guid.NewGuid(), null, null)));
            }
        }
    }
}
