/*
 * Keeps a bounded, registry-backed list of inventory snapshots and builds each snapshot by running
 * collectors section by section into one XML file. CreateSnapshot gets the section list for a
 * level from level.xml and passes it to CollectSections. For each section, CollectSections looks
 * up a collector in metadata.xml, runs it into a temp file, schema-checks that file and splices
 * its content into the output. Each step reports to registered consumers, and any consumer can
 * cancel the run. AddSnapshot then ages the unlocked entries, picks a slot and rewrites the
 * registry, so the in-memory slot array and the registry key are kept in step on every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using Microsoft.Win32;
using Source.Util;
using Source.Collector;
using Parser.Util;
using Evritra.VantageService.Utilities;

namespace Source.Provider
{
    /// <summary>
    /// Single shared instance, reached through Instance; the constructor is private.
    /// </summary>
    public sealed class SnapshotManager
    {
        private const string keyName = @"SOFTWARE\Evritra\TELREVEX\IA\Snapshot";
        /// <summary>
        /// Slot array; a null slot is free, and a slot's position is also the suffix of its
        /// registry value names (path0, age0, and so on).
        /// </summary>
        private Snapshot[] snaps;
        private static SnapshotManager manager;
        /// <summary>
        /// Progress listeners polled by NotifyProgress during collection.
        /// </summary>
        private LinkedList consumers;
        /// <summary>
        /// The order matters: the array must be sized from the persisted lock count and the
        /// configured count before InitSnapshot fills it from the registry.
        /// </summary>
        private SnapshotManager()
        {
            CheckRegistryKey(keyName);
            snaps = new Snapshot[MaxSnapCount()];
            InitSnapshot();
            this.consumers = new LinkedList();
        }
        /// <summary>
        /// The contains check keeps a consumer from being registered twice, so it is not asked
        /// twice for each progress report.
        /// </summary>
        public void RegisterConsumer(ISnapshotConsumer cons)
        {
            if (!consumers.contains(cons))
            {
                consumers.add(cons);
            }
        }
        public void UnregisterConsumer(ISnapshotConsumer cons)
        {
            consumers.remove(cons);
        }
        /// <summary>
        /// Returns true only if every consumer agrees to continue; with no consumers it returns
        /// true.
        /// </summary>
        private bool NotifyProgress(string section, int status, int percent)
        {
            bool result = true;
            Iterator iter = consumers.iterator();
            while (iter.hasNext())
            {
                ISnapshotConsumer consumer = (ISnapshotConsumer)iter.next();
                try
                {
                    // Because of the short-circuit, once any consumer returns false the later
                    // consumers are not called for this report. A consumer that throws is ignored
                    // and does not change the result.
                    result = result && consumer.Report(section, status, percent);
                }
                catch (Exception)
                {

                }
            }
            return result;
        }

        /// <summary>
        /// Creates the key under HKLM; if creation throws, falls back to opening the existing key
        /// read-only and closing it.
        /// </summary>
        private static void CheckRegistryKey(string keyName)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName);
                key.Close();
            }
            catch (Exception)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName);
                if (key != null)
                    key.Close();
            }
        }
        /// <summary>
        /// Locked snapshots get slots on top of the configured count, so locking never shrinks room
        /// for regular ones. Example: a count of 3 with 2 locked gives 5 slots.
        /// </summary>
        private int MaxSnapCount()
        {
            GlobalSetting setting = GlobalSetting.Instance();
            return GetLockCount() + setting.GetSnapCount();
        }
        /// <summary>
        /// Creation happens under a lock on the type object, so concurrent first calls still get
        /// one instance.
        /// </summary>
        public static SnapshotManager Instance()
        {
            lock (typeof(SnapshotManager))
            {
                if (manager == null)
                {
                    manager = new SnapshotManager();
                }
                return manager;
            }
        }
        /// <summary>
        /// Looks up by snapshot index, not by slot position; an unknown index throws from
        /// GetSnapshot.
        /// </summary>
        public string GetPath(int index)
        {
            Snapshot snap = GetSnapshot(index);
            return snap.path;
        }
        /// <summary>
        /// The array is sized to the number of occupied slots and filled in slot order, so indexes
        /// are not sorted.
        /// </summary>
        public int[] GetSnapIndexs()
        {
            int k = 0;
            int[] indexs = new int[GetSnapCount()];
            foreach (Snapshot s in snaps)
            {
                if (s != null)
                {
                    indexs[k++] = s.index;
                }
            }

            return indexs;
        }
        private int GetSnapCount()
        {
            int count = 0;
            foreach (Snapshot s in snaps)
            {
                if (s != null)
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Add a new snapshot on the disk.
        /// Erase config entries first, then find a position to save snapshot.
        /// Save config entry at last. 
        /// </summary>
        /// <returns>index of snapshot</returns>
        private int AddSnapshot(string path, int level)
        {
            // A new snapshot starts unlocked at age 0; HappyNewYear does not age it until the next
            // add.
            Snapshot shot = new Snapshot();
            shot.path = path;
            shot.locked = false;
            shot.age = 0;
            shot.level = level;
            shot.comments = "";
            return AddSnapshot(shot);
        }
        /// <summary>
        /// Returns the stable index of the stored snapshot, which callers pass to GetPath,
        /// LockSnapshot and SetBaseline.
        /// </summary>
        private int AddSnapshot(Snapshot shot)
        {
            // Clears every per-slot registry value before the array changes, so that SaveConfig
            // below writes only current slots and leaves no stale entries.
            ErraseConfig();

            // Ages the existing unlocked entries first, so the new snapshot (age 0) is never the
            // one chosen for replacement.
            HappyNewYear();

            // A reused slot keeps the evicted snapshot's index and loses its file. A fresh slot
            // gets one more than the highest index. Example: indexes 0, 1, 2 give 3; an empty list
            // gives -1 + 1 = 0.
            int index = GetReplaceLoc();
            if (snaps[index] != null)
            {
                shot.index = snaps[index].index;
                DeleteFile(snaps[index].path);
            }
            else
            {
                shot.index = MaxIndex() + 1;
            }
            snaps[index] = shot;

            SaveConfig();

            return shot.index;
        }
        /// <summary>
        /// Returns -1 when no slot is occupied.
        /// </summary>
        private int MaxIndex()
        {
            int index = -1;
            foreach (Snapshot s in snaps)
            {
                if (s != null && s.index > index)
                {
                    index = s.index;
                }
            }
            return index;
        }
        /// <summary>
        /// Age counts how many adds have happened since the snapshot was stored; locked snapshots
        /// keep their age.
        /// </summary>
        private void HappyNewYear()
        {
            foreach (Snapshot s in snaps)
            {
                if (s != null && !s.locked)
                {
                    s.age++;
                }
            }
        }
        /// <summary>
        /// Returns the first empty slot. Otherwise it returns the unlocked slot with the greatest
        /// age, and ties go to the lower slot because the comparison is strict. Example: ages [4
        /// locked, 2, 5, 5] choose slot 2.
        /// </summary>
        private int GetReplaceLoc()
        {
            int loc = -1;
            int age = 0;
            for (int i = 0; i < snaps.Length; ++i)
            {
                if (snaps[i] == null)
                {
                    return i;
                }
                if (!snaps[i].locked)
                {
                    if (snaps[i].age > age)
                    {
                        age = snaps[i].age;
                        loc = i;
                    }
                }
            }
            return loc;
        }
        /// <summary>
        /// Linear search by index. It throws OverflowException, not KeyNotFoundException, when no
        /// slot holds that index.
        /// </summary>
        private Snapshot GetSnapshot(int index)
        {
            foreach (Snapshot s in snaps)
            {
                if (s != null && s.index == index)
                {
                    return s;
                }
            }

            throw (new OverflowException("Not such Element - Snapshot"));
        }
        /// <summary>
        /// Reads the persisted lock count, or 0 when the key or value is absent; the value is cast
        /// straight to int.
        /// </summary>
        private int GetLockCount()
        {
            RegistryKey key;

            int count = 0;

            key = Registry.LocalMachine.OpenSubKey(keyName);
            try
            {
                if (key != null)
                {
                    count = (int)key.GetValue("lockedcount", 0);
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return count;
        }
        /// <summary>
        /// Baseline is a snapshot index stored in the registry; it reads as 0 when unset.
        /// </summary>
        public int GetBaseline()
        {
            RegistryKey key;
            int baseline = 0;
            key = Registry.LocalMachine.OpenSubKey(keyName);
            try
            {
                if (key != null)
                {
                    baseline = (int)key.GetValue("baseline", 0);
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return baseline;
        }
        private void WriteBaseline(int index)
        {
            RegistryKey key;
            key = Registry.LocalMachine.CreateSubKey(keyName);
            try
            {
                key.SetValue("baseline", index);
            }
            finally
            {
                key.Close();
            }
        }
        /// <summary>
        /// The baseline is locked first, so it can never be evicted by GetReplaceLoc.
        /// </summary>
        public void SetBaseline(int index)
        {
            LockSnapshot(index);
            WriteBaseline(index);
        }
        private void AddLockCount()
        {
            int lockc = GetLockCount();
            RegistryKey key;
            key = Registry.LocalMachine.CreateSubKey(keyName);
            try
            {
                key.SetValue("lockedcount", ++lockc);
            }
            finally
            {
                key.Close();
            }
        }
        /// <summary>
        /// Already-locked snapshots return early, so lockedcount grows once per snapshot.
        /// </summary>
        public void LockSnapshot(int index)
        {
            Snapshot snap = GetSnapshot(index);
            if (snap.locked)
            {
                return;
            }
            AddLockCount();
            snap.locked = true;
            // Adds one slot so that capacity stays at lock count plus configured count, the same
            // size MaxSnapCount gives on the next start.
            Snapshot[] newSnaps = new Snapshot[snaps.Length + 1];
            Array.Copy(snaps, newSnaps, snaps.Length);
            snaps = newSnaps;
            // Rewrites the whole key so the new lock flag is persisted.
            ErraseConfig();
            SaveConfig();
        }
        /// <summary>
        /// Writes six values per occupied slot, suffixed with the slot position. InitSnapshot reads
        /// them back by the same position, so the slot layout survives restarts.
        /// </summary>
        private void SaveConfig()
        {
            RegistryKey key;
            key = Registry.LocalMachine.CreateSubKey(keyName);
            try
            {
                for (int i = 0; i < snaps.Length; ++i)
                {
                    if (snaps[i] != null)
                    {
                        key.SetValue("path" + i, snaps[i].path);
                        key.SetValue("age" + i, snaps[i].age);
                        key.SetValue("index" + i, snaps[i].index);
                        if (snaps[i].locked)
                        {
                            // The lock flag is stored as 1 or 0 because InitSnapshot reads it as
                            // an int.
                            key.SetValue("lock" + i, 1);
                        }
                        else
                        {
                            key.SetValue("lock" + i, 0);
                        }
                        key.SetValue("level" + i, snaps[i].level);
                        key.SetValue("comments" + i, snaps[i].comments);
                    }
                }
            }
            finally
            {
                key.Close();
            }
        }
        /// <summary>
        /// Deletes the whole snapshot key and recreates it holding only lockedcount and baseline.
        /// The two values are read first because DeleteSubKey removes them too.
        /// </summary>
        private void ErraseConfig()
        {
            int lockc = GetLockCount();
            int baseline = GetBaseline();
            Registry.LocalMachine.DeleteSubKey(keyName);
            RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName);
            try
            {
                key.SetValue("lockedcount", lockc);
                key.SetValue("baseline", baseline);
            }
            finally
            {
                key.Close();
            }
        }
        /// <summary>
        /// With no key present, all slots stay empty. Otherwise only slot positions below the
        /// current array length are read.
        /// </summary>
        private void InitSnapshot()
        {
            RegistryKey key;
            key = Registry.LocalMachine.OpenSubKey(keyName);
            if (key == null)
            {
                return;
            }
            try
            {
                for (int i = 0; i < snaps.Length; ++i)
                {
                    Snapshot shot = new Snapshot();
                    string path = (string)key.GetValue("path" + i);
                    // A slot is loaded only if it has a non-empty path and age, index, lock and
                    // level values; if any one is missing, the slot is left empty. Only comments
                    // may be absent, and it defaults to "".
                    if (path == null) continue;
                    if (path.Length > 0)
                    {
                        shot.path = path;
                        int age = (int)key.GetValue("age" + i, -1);
                        if (age != -1)
                        {
                            shot.age = age;
                            int index = (int)key.GetValue("index" + i, -1);
                            if (index != -1)
                            {
                                shot.index = index;
                                int locked = (int)key.GetValue("lock" + i, -1);
                                if (locked != -1)
                                {
                                    shot.locked = locked != 0;
                                    int level = (int)key.GetValue("level" + i, -1);
                                    if (level != -1)
                                    {
                                        shot.level = level;
                                        string comments = (string)key.GetValue("comments" + i, "");
                                        shot.comments = comments;
                                        snaps[i] = shot;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }
        /// <summary>
        /// Builds "tmp" plus a timestamp plus ".xml" in the install folder, so each run gets its
        /// own temp file name.
        /// </summary>
        private string GetTempXmlPath()
        {
            GlobalSetting setting = GlobalSetting.Instance();
            StringBuilder sb = new StringBuilder("tmp");
            sb.Append(setting.GetTimestamp()).Append(".xml");
            return setting.GetFullPath(sb.ToString());
        }
        /// <summary>
        /// Builds local\scans\vendor_model_serial_timestamp with no extension; CreateSnapshot adds
        /// ".xml" by renaming afterwards.
        /// </summary>
        private string GetResultXmlPath()
        {
            GlobalSetting setting = GlobalSetting.Instance();
            StringBuilder sb = new StringBuilder(@"local\scans\");
            sb.Append(setting.GetVendor()).Append("_");
            sb.Append(setting.GetModel()).Append("_");
            sb.Append(setting.GetSerial()).Append("_");
            sb.Append(setting.GetTimestamp());
            return setting.GetFullPath(sb.ToString());
        }
        /// <summary>
        /// Any exception is swallowed, so deleting a missing or locked file is not an error.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // Do not care;
            }
        }
        /// <summary>
        /// Collects the given sections into the file at path.
        /// </summary>
        public int SnapSections(string[] sections, string path, string hardwareId)
        {
            // Copies the array into the List type that CollectSections needs.
            List sec = new ArrayList(sections.Length);
            for (int i = 0; i < sections.Length; ++i)
            {
                sec.add(sections[i]);
            }
            // Uses a fixed relative temp name, which resolves against the current directory.
            string temp = "tmp.xml";
            return CollectSections(sec, path, temp, hardwareId);
        }
        /// <summary>
        /// Returns No_Error, Error_Stop on cancel or write failure, or the code of the most recent
        /// failed section. Sections with errors do not end the loop. On every stop path the temp
        /// file and the partial output are deleted.
        /// </summary>
        internal int CollectSections(List sections, string path, string temp, string hardwareId = null)
        {
            int result = Constant.No_Error;
            List collectors = new LinkedList();
            // The writer has already emitted the open root element, which EndWrite closes.
            using (XmlWriter writer = StartWrite(path))
            {
                Iterator iter = sections.iterator();
                int total = sections.size();
                int n = 0;
                while (iter.hasNext())
                {
                    string section = (string)iter.next();
                    LogUtil.Logger.Info("CollectSections: " + section);

                    // Percent is taken before the section counts. Example: with 4 sections, the
                    // pre-reports are 0, 25, 50, 75 and the post-reports after n++ are 25, 50, 75,
                    // 100.
                    if (!NotifyProgress(section, 1, 100 * n / total))
                    {
                        // Stop snapping.
                        DeleteFile(temp);
                        writer.Close();
                        DeleteFile(path);
                        return Constant.Error_Stop;
                    }
                    n++;

                    CollectorInfo info = GetCollector(section);
                    // Sections that resolve to an equal CollectorInfo (same path ignoring case,
                    // same type) run the collector only once. Later ones just report No_Error, or
                    // Error_BuiltIn when no collector was found.
                    if (!collectors.contains(info))
                    {
                        // Clears the previous collector's output so a failed run cannot leave old
                        // data to be appended.
                        DeleteFile(temp);
                        // The collector may change the process directory. Restoring it keeps the
                        // relative names metadata.xml, egather.xsd and tmp.xml resolving against
                        // the install folder.
                        string cur_dir = System.Environment.CurrentDirectory;
                        int ret = ExecuteCollect(info, temp, hardwareId);
                        LogUtil.Logger.Info(string.Format("CollectSections Status: {0} - {1}: {2}", section, ret, section));
                        if (ret == Constant.No_Error)
                        {
                            System.Environment.CurrentDirectory = cur_dir;
                            // ret becomes -1 for a schema failure or -2 for a read error, and that
                            // status is also what consumers receive.
                            ret = AppendXmlFile(writer, temp);
                            if (!NotifyProgress(section, ret, 100 * n / total))
                            {
                                // Stop snapping.
                                DeleteFile(temp);
                                writer.Close();
                                DeleteFile(path);
                                return Constant.Error_Stop;
                            }
                            LogUtil.Logger.Info(string.Format("CollectSections - AppendXmlFile result: {0}", ret));
                            if (ret != Constant.No_Error)
                            {
                                result = ret;
                                if (result == Constant.Error_Stop)
                                {
                                    // Stop snapping.
                                    DeleteFile(temp);
                                    writer.Close();
                                    DeleteFile(path);
                                    return result;
                                }
                            }
                        }
                        else
                        {
                            System.Environment.CurrentDirectory = cur_dir;
                            if (!NotifyProgress(section, Constant.Error_BuiltIn, 100 * n / total))
                            {
                                // Stop snapping.
                                DeleteFile(temp);
                                writer.Close();
                                DeleteFile(path);
                                return Constant.Error_Stop;
                            }
                            // A failed collector marks the whole run Error_BuiltIn but the loop
                            // continues, so the snapshot holds the sections that succeeded.
                            result = Constant.Error_BuiltIn;
                        }
                        collectors.add(info);
                    }
                    else
                    {
                        // Reports a repeat section as done because its data was already appended
                        // once.
                        int hint = Constant.Error_BuiltIn;
                        if (info != null) hint = Constant.No_Error;
                        if (!NotifyProgress(section, hint, 100 * n / total))
                        {
                            // Stop snapping.
                            DeleteFile(temp);
                            writer.Close();
                            DeleteFile(path);
                            return Constant.Error_Stop;
                        }
                    }
                }
                DeleteFile(temp);
                // Failing to close the root element leaves invalid XML, so the output is deleted.
                if (!EndWrite(writer))
                {
                    DeleteFile(path);
                    result = Constant.Error_Stop;
                }
            }
            return result;
        }
        /// <summary>
        /// Collects the sections of a level into a new snapshot.
        /// </summary>
        /// <returns>index of snapshot, or an error code</returns>
        public int CreateSnapshot(int level)
        {
            // Returns the new snapshot index on success, or a Constant error code when collection
            // stopped or the file could not be stored.
            int result = Constant.No_Error;
            string temp = GetTempXmlPath();
            string path = GetResultXmlPath();
            List sections = GetSections(level);
            result = CollectSections(sections, path, temp);
            // A partial result (Error_BuiltIn) is still stored as a snapshot.
            if (result == Constant.No_Error || result == Constant.Error_BuiltIn)
            {
                int index;
                try
                {
                    string xmlPath = path + ".xml";
                    // An existing file with the target name is deleted first, because File.Move
                    // throws when the destination exists.
                    DeleteFile(xmlPath);
                    System.IO.File.Move(path, xmlPath);
                    index = AddSnapshot(xmlPath, level);
                    result = index;
                }
                catch (System.Security.SecurityException e)
                {
                    DeleteFile(path);
                    DeleteFile(path + ".xml");
                    result = Constant.Error_No_Access;
                    LogUtil.Logger.Info("SecurityException: " + e.Message);
                }
                catch (System.UnauthorizedAccessException e)
                {
                    DeleteFile(path);
                    DeleteFile(path + ".xml");
                    result = Constant.Error_No_Access;
                    LogUtil.Logger.Info("UnauthorizedAccessException: " + e.Message);
                }
				catch (Exception)
				{
					DeleteFile(path);
					result = Constant.Error_Stop;
				}
            }
            return result;
        }

        /// <summary>
        /// Writes a level's sections to a path the caller chooses without adding a registry entry,
        /// and returns the collection code instead of an index.
        /// </summary>
        public int CreateSnapshot(int level, String path)
        {
            string temp = GetTempXmlPath();
            List sections = GetSections(level);
            DeleteFile(path);
            return CollectSections(sections, path, temp);
        }
        private XmlWriter StartWrite(string path)
        {
            XmlTextWriter writer = new XmlTextWriter(path, System.Text.Encoding.UTF8);
            // Passing true writes standalone="yes" in the XML declaration.
            writer.WriteStartDocument(true);
            writer.WriteRaw("\r\n");
            // The GATHERED_DATA root stays open; every appended section goes inside it until
            // EndWrite.
            writer.WriteStartElement("GATHERED_DATA");
            writer.WriteRaw("\r\n");
            writer.WriteStartElement("GATHERER_VERSION");
            writer.WriteString("1.00.0000.0");
            writer.WriteEndElement();
            writer.WriteRaw("\r\n");
            return writer;
        }
        /// <summary>
        /// Closes the root and the document. Any exception is reported as false, and the writer is
        /// closed either way.
        /// </summary>
        private bool EndWrite(XmlWriter writer)
        {
            try
            {
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                writer.Close();
            }
        }
        /// <summary>
        /// Returns -1 when schema validation fails, -2 when reading fails, and No_Error otherwise.
        /// </summary>
        private int AppendXmlFile(XmlWriter writer, string path)
        {
            if (!VerifyXml(path))
            {
                return -1;
            }
            XmlTextReader reader = new XmlTextReader(path);
            // Stops the reader resolving external references such as DTDs.
            reader.XmlResolver = null;
            try
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        // ReadInnerXml on the root returns only its children and moves past its
                        // end tag. The collector's own root wrapper is dropped and its content
                        // goes straight under GATHERED_DATA.
                        writer.WriteRaw(reader.ReadInnerXml());
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SnapshotManager - AppendXmlFile " + ex.Message);
                return -2;
            }
            finally
            {
                reader.Close();
            }
            return Constant.No_Error;
        }
        /// <summary>
        /// Validates against egather.xsd in the current directory by reading to the end. With no
        /// ValidationEventHandler set, the first schema error throws and makes the result false.
        /// </summary>
        private bool VerifyXml(string path)
        {
            XmlSchemaCollection xmsc = new XmlSchemaCollection();
            xmsc.Add(null, "egather.xsd");
            // When no schema was loaded, validation is skipped and the file is accepted.
            if (xmsc.Count > 0)
            {
                XmlTextReader xtr = new XmlTextReader(path);
                xtr.XmlResolver = null;
                XmlValidatingReader xvr = new XmlValidatingReader(xtr);
                try
                {
                    xvr.XmlResolver = null;
                    xvr.ValidationType = ValidationType.Schema;
                    xvr.Schemas.Add(xmsc);
                    while (xvr.Read()) ;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("SnapshotManager - VerifyXml " + ex.Message);
                    return false;
                }
                finally
                {
                    xvr.Close();
                    xtr.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Picks a stub by collector type. A null info or an unknown type gives -1, and an
        /// exception from a stub gives Error_BuiltIn.
        /// </summary>
        private int ExecuteCollect(CollectorInfo info, string path, string hardwareId = null)
        {
            int result = -1;
            if (info != null)
            {
                try
                {
                    switch (info.type)
                    {
                        case CollectorType.Source:
                            result = RegularStub.StubExecute(info.name, path);
                            break;

                        case CollectorType.BuiltInNative:
                        case CollectorType.CustomNative:
                            result = NativeStub.StubExecute(info.name, path);
                            break;

                        case CollectorType.Executional:
                            // Only executable collectors receive the hardware id.
                            result = ExeStub.StubExecute(info.name, path, hardwareId);
                            break;

                        default:
                            result = -1;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    result = Constant.Error_BuiltIn;
                    LogUtil.Logger.Error(string.Format("ExecuteCollect failed:\nName: {0}\nType: {1}\nMessage: {2}", info?.name, info?.type, ex.Message));
                }
            }
            return result;
        }
        /// <summary>
        /// Maps a collector name to its file. Example: a CustomNative name "x" becomes
        /// custom\x\x.dll under the install folder, while Source and BuiltInNative names share
        /// IA\local\collect\x.dll.
        /// </summary>
        private string GetFullPath(string part, CollectorType type)
        {
            GlobalSetting setting = GlobalSetting.Instance();
            if (type == CollectorType.Source)
            {
                return setting.GetFullPath(@"IA\local\collect\" + part + ".dll");
            }
            else if (type == CollectorType.BuiltInNative)
            {
                return setting.GetFullPath(@"IA\local\collect\" + part + ".dll");
            }
            else if (type == CollectorType.CustomNative)
            {
                return setting.GetFullPath(@"custom\" + part + @"\" + part + ".dll");
            }
            else if (type == CollectorType.Executional)
            {
                return setting.GetFullPath(@"IA\local\collect\" + part + ".exe");
            }
            return setting.GetFullPath(part);
        }
        /// <summary>
        /// Returns null when no matching SECTION exists or its attributes cannot be read.
        /// </summary>
        private CollectorInfo GetCollector(string section)
        {
            CollectorInfo info = null;
            XmlReader reader = new XmlTextReader("metadata.xml");
            try
            {
                while (reader.Read())
                {
                    // IDs are compared in upper case after Helper.ReplaceName on both sides. The
                    // scan does not stop at a match, so the last matching element wins.
                    if (reader.IsStartElement() && reader.Name.ToUpper().Equals("SECTION") && Helper.ReplaceName(reader.GetAttribute("ID").ToUpper()).Equals(Helper.ReplaceName(section.ToUpper())))
                    {
                        try
                        {
                            string part = reader.GetAttribute("CLTNAME");
                            // CLTTYPE holds the numeric value of CollectorType; a non-numeric
                            // value is logged and that element is skipped.
                            CollectorType type = (CollectorType)(int.Parse(reader.GetAttribute("CLTTYPE")));
                            info = new CollectorInfo(GetFullPath(part, type), type);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error("Getting GetCollector 1: " + section + "\nError: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Getting GetCollector 2: " + section + "\nError: " + ex.Message);
            }
            finally
            {
                reader.Close();
            }
            LogUtil.Logger.Info("Getting GetCollector 3: " + section + "\nInfo: " + info?.name);
            return info;
        }
        /// <summary>
        /// Returns the IDs of SECTION nodes under the first LEVEL whose numeric ID equals level.
        /// Any exception, such as a LEVEL with a non-numeric ID, ends the scan and returns what was
        /// gathered so far.
        /// </summary>
        private List GetSections(int level)
        {
            List sections = new ArrayList();
            XmlReader reader = new XmlTextReader("level.xml");
            try
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.Name.ToUpper().Equals("LEVEL") && int.Parse(reader.GetAttribute("ID")) == level)
                    {
                        int depth = reader.Depth;
                        // The loop continues while nodes are deeper than the LEVEL element, so it
                        // stops at that element's end.
                        while (reader.Read() && depth < reader.Depth)
                        {
                            if (reader.Name.ToUpper().Equals("SECTION"))
                            {
                                sections.add(reader.GetAttribute("ID"));
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
            finally
            {
                reader.Close();
            }
            return sections;
        }

        private class Snapshot
        {
            public string path;
            /// <summary>
            /// Number of adds since storing; GetReplaceLoc evicts the highest unlocked age.
            /// </summary>
            public int age;
            /// <summary>
            /// Stable identifier used by public methods; separate from the slot position.
            /// </summary>
            public int index;
            public bool locked;
            public int level;
            public string comments;
        }
        private class CollectorInfo
        {
            public string name;
            public CollectorType type;
            public CollectorInfo(string name, CollectorType type)
            {
                this.name = name;
                this.type = type;
            }
            /// <summary>
            /// Names compare case-insensitively, so the same collector path written in different
            /// case counts as one collector in CollectSections.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is CollectorInfo)
                {
                    CollectorInfo info = (CollectorInfo)obj;
                    if (name.ToUpper().Equals(info.name.ToUpper()) && type == info.type)
                    {
                        return true;
                    }
                }
                return false;
            }
            public override int GetHashCode()
            {
                return name.GetHashCode() ^ type.GetHashCode();
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder(name);
                sb.Append(" ").Append(type);
                return sb.ToString();
            }
        }
    }
}
