// Plain stand-ins for the FDT1 environment's engineering, network scan and persistency handlers:
// projects and their item trees, the network under a parent's channels, and saved records, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using FA.CommonUtil;
using FAService;
using FAService.FaultContracts;
using Fdt.Dtm;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;

namespace FA.FDT1Environment
{
    internal class Project
    {
        internal string Label;
        internal readonly List<ProjectItem> Items = new List<ProjectItem>();
    }

    public class FDT1EngineeringServicesHandler : IFAEngineeringServices
    {
        private readonly FDTEnvironment environment;
        private readonly Dictionary<Guid, Project> projects = new Dictionary<Guid, Project>();

        internal FDT1EngineeringServicesHandler(FDTEnvironment environment)
        {
            this.environment = environment;
        }

        internal Project GetProject(Guid projectId)
        {
            lock (projects)
            {
                Project project;
                if (!projects.TryGetValue(projectId, out project))
                {
                    throw FDTEnvironment.Error("There is no project {0}.", projectId);
                }
                return project;
            }
        }

        private ProjectItem FindItem(string uniqueDeviceTag, out Guid projectId)
        {
            lock (projects)
            {
                foreach (var project in projects)
                {
                    ProjectItem item = project.Value.Items.FirstOrDefault(i => i.UniqueDeviceTag == uniqueDeviceTag);
                    if (item != null)
                    {
                        projectId = project.Key;
                        return item;
                    }
                }
            }
            throw FDTEnvironment.Error("No project holds the device {0}.", uniqueDeviceTag);
        }

        private void Modified(Guid projectId, ProjectItem item, string change)
        {
            environment.Provider.ProjectEngineering.Modified(projectId, item);
            environment.Provider.FrameLogger.Audit(item.UniqueDeviceTag, change);
        }

        private bool LabelTaken(Guid projectId, string label)
        {
            lock (projects)
            {
                return projects.Any(p => p.Key != projectId && p.Value.Label == label);
            }
        }

        public void Initialize(Guid sessionId)
        {
        }

        public ProjectData CreateNewProject(Guid sessionId)
        {
            var data = new ProjectData { ProjectId = Guid.NewGuid() };
            lock (projects)
            {
                data.Label = string.Format("Project {0}", projects.Count + 1);
                projects.Add(data.ProjectId, new Project { Label = data.Label });
            }
            environment.Provider.FrameLogger.Audit(string.Empty, string.Format("Project {0} created", data.Label));
            return data;
        }

        public bool UnloadProject(Guid sessionId, Guid projectId)
        {
            GetProject(projectId);
            lock (projects)
            {
                return projects.Remove(projectId);
            }
        }

        public bool RenameProject(Guid sessionId, Guid projectId, string strNewLabel)
        {
            Project project = GetProject(projectId);
            if (LabelTaken(projectId, strNewLabel))
            {
                throw new FaultException<FASaveProjectFault>(new FASaveProjectFault { ProjectLabel = strNewLabel }, "Another project has this label.");
            }
            environment.Provider.FrameLogger.Audit(string.Empty, string.Format("Project {0} renamed to {1}", project.Label, strNewLabel));
            project.Label = strNewLabel;
            return true;
        }

        public IAsyncResult BeginAddProjectItem(Guid sessionId, Guid projectId, string parentUniqueDeviceTag, string parentChannelId, string childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, Guid transactionId, bool isValidateAddChildRequired, bool isValidateRemoteTopology, AddressInfo addressInfo, AsyncCallback callback, object asyncState)
        {
            Project project = GetProject(projectId);
            return Pending.Run(callback, asyncState, () =>
            {
                var item = new ProjectItem
                {
                    UniqueDeviceTag = childUniqueDeviceTag,
                    Label = childDeviceLabel,
                    ParentTag = parentUniqueDeviceTag,
                    ChannelId = parentChannelId,
                    Address = addressInfo != null ? addressInfo.Address : null
                };
                lock (projects)
                {
                    if (!string.IsNullOrEmpty(parentUniqueDeviceTag) && !project.Items.Any(i => i.UniqueDeviceTag == parentUniqueDeviceTag))
                    {
                        throw FDTEnvironment.Error("The project has no parent device {0}.", parentUniqueDeviceTag);
                    }
                    project.Items.Add(item);
                }
                environment.Provider.ProjectEngineering.Added(projectId, item);
                environment.Provider.FrameLogger.Audit(item.UniqueDeviceTag, string.Format("Device {0} added", item.Label));
                return item;
            });
        }

        public ProjectItem EndAddProjectItem(IAsyncResult asyncResult)
        {
            return (ProjectItem)Pending.End(asyncResult);
        }

        public IAsyncResult BeginRemoveProjectItem(Guid sessionId, Guid projectId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            Project project = GetProject(projectId);
            return Pending.Run(callback, asyncState, () =>
            {
                lock (projects)
                {
                    if (project.Items.RemoveAll(i => i.UniqueDeviceTag == uniqueDeviceTag) == 0)
                    {
                        throw FDTEnvironment.Error("The project has no device {0}.", uniqueDeviceTag);
                    }
                }
                environment.Provider.ProjectEngineering.Removed(projectId, uniqueDeviceTag);
                environment.Provider.FrameLogger.Audit(uniqueDeviceTag, "Device removed");
                return null;
            });
        }

        public void EndRemoveProjectItem(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        /// <summary>The channels of a device: those its children in the project are attached to.</summary>
        public CommunicationChannelInfo GetChannelInfos(Guid sessionId, string uniqueDeviceTag)
        {
            Guid projectId;
            FindItem(uniqueDeviceTag, out projectId);
            return new CommunicationChannelInfo { ChannelIds = Children(projectId, uniqueDeviceTag, null).Select(i => i.ChannelId).Distinct().ToList() };
        }

        internal List<ProjectItem> Children(Guid projectId, string parentTag, ICollection<string> channelIds)
        {
            Project project = GetProject(projectId);
            lock (projects)
            {
                return project.Items.Where(i => i.ParentTag == parentTag && (channelIds == null || channelIds.Count == 0 || channelIds.Contains(i.ChannelId))).ToList();
            }
        }

        /// <summary>The parent assigns its children on the channel the bus addresses 1, 2, ... in the order given.</summary>
        public IAsyncResult BeginSetAddress(Guid sessionId, string parentDeviceTag, string parentChannelId, List<string> childDeviceTags, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return Pending.Run(callback, asyncState, () =>
            {
                for (int i = 0; i < childDeviceTags.Count; i++)
                {
                    Guid projectId;
                    ProjectItem child = FindItem(childDeviceTags[i], out projectId);
                    child.ParentTag = parentDeviceTag;
                    child.ChannelId = parentChannelId;
                    child.Address = (i + 1).ToString();
                    Modified(projectId, child, string.Format("Address set to {0}", child.Address));
                }
                return null;
            });
        }

        public void EndSetAddress(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public void RenameDtm(Guid sessionId, Guid projectId, string uniqueDeviceTag, string newName)
        {
            Guid holder;
            ProjectItem item = FindItem(uniqueDeviceTag, out holder);
            item.Label = newName;
            Modified(projectId, item, string.Format("Device renamed to {0}", newName));
        }

        public ProjectItem GetProjectItem(Guid sessionId, string uniqueDeviceTag)
        {
            Guid projectId;
            return FindItem(uniqueDeviceTag, out projectId);
        }

        public void UpdateAddressInfo(Guid sessionId, string uniqueDeviceTag, AddressInfo addressInfo)
        {
            Guid projectId;
            ProjectItem item = FindItem(uniqueDeviceTag, out projectId);
            item.Address = addressInfo.Address;
            Modified(projectId, item, string.Format("Address changed to {0}", item.Address));
        }

        public IAsyncResult BeginSaveProject(Guid sessionId, Guid projectId, AsyncCallback callback, object asyncState)
        {
            Project project = GetProject(projectId);
            return Pending.Run(callback, asyncState, () =>
            {
                environment.Provider.FrameLogger.Audit(string.Empty, string.Format("Project {0} saved", project.Label));
                return true;
            });
        }

        public IAsyncResult BeginSaveProjectAs(Guid sessionId, Guid projectId, string projectLabel, AsyncCallback callback, object asyncState)
        {
            Project project = GetProject(projectId);
            return Pending.Run(callback, asyncState, () =>
            {
                if (LabelTaken(Guid.Empty, projectLabel))
                {
                    throw new FaultException<FASaveProjectFault>(new FASaveProjectFault { ProjectLabel = projectLabel }, "Another project has this label.");
                }
                var copy = new Project { Label = projectLabel };
                Guid copyId = Guid.NewGuid();
                lock (projects)
                {
                    copy.Items.AddRange(project.Items.Select(i => new ProjectItem { UniqueDeviceTag = i.UniqueDeviceTag, Label = i.Label, ParentTag = i.ParentTag, ChannelId = i.ChannelId, Address = i.Address }));
                    projects.Add(copyId, copy);
                }
                environment.Provider.FrameLogger.Audit(string.Empty, string.Format("Project {0} saved as {1}", project.Label, projectLabel));
                return copyId;
            });
        }

        public bool EndSaveProject(IAsyncResult asyncResult)
        {
            return (bool)Pending.End(asyncResult);
        }

        public Guid EndSaveProjectAs(IAsyncResult asyncResult)
        {
            return (Guid)Pending.End(asyncResult);
        }
    }

    public class FDT1ScanServiceHandler : IFANetworkScanService
    {
        private readonly FDTEnvironment environment;
        private readonly FDT1EngineeringServicesHandler engineering;
        private readonly HashSet<Guid> cancelled = new HashSet<Guid>();

        internal FDT1ScanServiceHandler(FDTEnvironment environment, FDT1EngineeringServicesHandler engineering)
        {
            this.environment = environment;
            this.engineering = engineering;
        }

        public void Initialize(Guid sessionId)
        {
        }

        private FADeviceScanInfo ScanInfo(ProjectItem item)
        {
            var dtm = (StandInDtm)environment.FDT1DevInstanceServiceHandler.GetDtm(item.UniqueDeviceTag);
            return new FADeviceScanInfo
            {
                UniqueDeviceTag = item.UniqueDeviceTag,
                Address = item.Address,
                Status = dtm != null && dtm.Connected ? DeviceStatus.Connected : DeviceStatus.Disconnected
            };
        }

        /// <summary>Visits the devices on the parent's channels one by one.</summary>
        public IAsyncResult BeginScan(Guid sessionId, Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices, AsyncCallback callback, object asyncState)
        {
            List<ProjectItem> devices = engineering.Children(projectId, uniqueDeviceTag, channelIds);
            return Pending.Run(callback, asyncState, () =>
            {
                var found = new List<FADeviceScanInfo>();
                foreach (ProjectItem device in devices)
                {
                    Thread.Sleep(200);
                    lock (cancelled)
                    {
                        if (cancelled.Remove(transactionId))
                        {
                            throw new AsyncOperationCancelledException("The scan was cancelled.");
                        }
                    }
                    found.Add(ScanInfo(device));
                }
                return found;
            });
        }

        public void CancelScan(Guid transactionId)
        {
            lock (cancelled)
            {
                cancelled.Add(transactionId);
            }
        }

        public List<FADeviceScanInfo> EndScan(IAsyncResult asyncResult)
        {
            return (List<FADeviceScanInfo>)Pending.End(asyncResult);
        }

        public IAsyncResult BeginStatusUpdate(Guid sessionId, Guid transactionId, Guid projectId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            engineering.GetProject(projectId);
            ProjectItem device = engineering.GetProjectItem(sessionId, uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () => new List<FADeviceScanInfo> { ScanInfo(device) });
        }

        public List<FADeviceScanInfo> EndStatusUpdate(IAsyncResult asyncResult)
        {
            return (List<FADeviceScanInfo>)Pending.End(asyncResult);
        }
    }

    internal class SavedRecord
    {
        internal PersistentDataRecord Info;
        internal string TypeId;
        internal byte[] Data;
    }

    public class FDT1PersistencyServiceHandler : IFAPersistency
    {
        private readonly FDTEnvironment environment;
        private readonly List<SavedRecord> records = new List<SavedRecord>();

        internal FDT1PersistencyServiceHandler(FDTEnvironment environment)
        {
            this.environment = environment;
        }

        public void Initialize(Guid sessionId)
        {
        }

        private List<SavedRecord> Find(Func<SavedRecord, bool> match)
        {
            lock (records)
            {
                return records.Where(match).ToList();
            }
        }

        private static PersistentDataRecords Infos(IEnumerable<SavedRecord> found)
        {
            return new PersistentDataRecords { Records = found.Select(r => r.Info).ToList() };
        }

        public IAsyncResult BeginGetRecordInfosForDevice(Guid sessionId, string dbKey, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            string tag = environment.FDT1DevInstanceServiceHandler.TagOfBLKey(dbKey);
            return Pending.Run(callback, asyncState, () => Infos(Find(r => r.Info.UniqueDeviceTag == tag)));
        }

        public IAsyncResult BeginGetRecordInfosForDeviceType(Guid sessionId, FADeviceTypeInfo deviceTypeInfo, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return Pending.Run(callback, asyncState, () => Infos(Find(r => r.TypeId == deviceTypeInfo.TypeId)));
        }

        public PersistentDataRecords EndGetRecordInfosForDevice(IAsyncResult asyncResult)
        {
            return (PersistentDataRecords)Pending.End(asyncResult);
        }

        public PersistentDataRecords EndGetRecordInfosForDeviceType(IAsyncResult asyncResult)
        {
            return (PersistentDataRecords)Pending.End(asyncResult);
        }

        private SavedRecord Record(string recordId)
        {
            SavedRecord record = Find(r => r.Info.RecordId == recordId).FirstOrDefault();
            if (record == null)
            {
                throw FDTEnvironment.Error("There is no record {0}.", recordId);
            }
            return record;
        }

        public PersistentDataRecord GetDataRecordByRecordId(Guid sessionId, string dbKey, string recordId)
        {
            return Record(recordId).Info;
        }

        public byte[] GetPersistentData(Guid sessionId, string uniqueDeviceTag)
        {
            SavedRecord last = Find(r => r.Info.UniqueDeviceTag == uniqueDeviceTag).LastOrDefault();
            return last != null ? last.Data : null;
        }

        public IAsyncResult BeginSaveData(Guid sessionId, string uniqueDeviceTag, string recordName, FAPersistentData faPersistentData, InstanceDataType persistencyType, string recordIdToOverwrite, AsyncCallback callback, object asyncState)
        {
            PreparedInstance instance = environment.FDT1DevInstanceServiceHandler.GetPrepared(uniqueDeviceTag);
            if (instance == null)
            {
                throw FDTEnvironment.Error("The instance {0} is unknown.", uniqueDeviceTag);
            }
            return Pending.Run(callback, asyncState, () =>
            {
                SavedRecord record = string.IsNullOrEmpty(recordIdToOverwrite) ? null : Record(recordIdToOverwrite);
                if (record == null)
                {
                    record = new SavedRecord { Info = new PersistentDataRecord { RecordId = Guid.NewGuid().ToString(), UniqueDeviceTag = uniqueDeviceTag }, TypeId = instance.TypeInfo.TypeId };
                    lock (records)
                    {
                        records.Add(record);
                    }
                }
                record.Info.RecordName = recordName;
                record.Data = faPersistentData.Data;
                environment.Provider.FrameLogger.Trace(uniqueDeviceTag, string.Format("Record {0} saved", recordName));
                return null;
            });
        }

        public void EndSaveData(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public FAPersistentData ReadData(Guid sessionId, string uniqueDeviceTag, string dbKey, string dataRecordId, InstanceDataType instanceDataType, FAFdtVersion fdtVersion)
        {
            return new FAPersistentData { Data = string.IsNullOrEmpty(dataRecordId) ? GetPersistentData(sessionId, uniqueDeviceTag) : Record(dataRecordId).Data };
        }

        public PersistentDataState GetPersistentDataState(Guid sessionId, string uniqueDeviceTag)
        {
            return Find(r => r.Info.UniqueDeviceTag == uniqueDeviceTag).Any() ? PersistentDataState.SAVED : PersistentDataState.INIT;
        }
    }
}
