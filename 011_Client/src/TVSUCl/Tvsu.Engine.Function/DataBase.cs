/*
 * Keeps the client's update records in two in-memory maps. Both are keyed by update Id
 * concatenated with package Version. One map holds records in NEW or PICK_LIST status and the
 * other holds everything else, and most changes are written straight to a JSON file in the session
 * folder. A single lazily created instance loads the file on first access, reading a legacy binary
 * file when only that exists. It then reloads and signature-checks each main record's package XML
 * and repairs records left in in-progress states. ShutDownDataBase strips packages, saves, and
 * drops the instance so the next access reloads from disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Engine.DataBaseExceptions;
using Tvsu.Environment;
using Telrevex.Util;
using Tvsu.Util.Log;
using Evritra.CertificateValidation;
using Telrevex.XmlPackageProcessor;
using System.Xml;

namespace Tvsu.Engine
{
	/// <summary>
	/// This class is implemented following the Singleton design pattern
	/// </summary>
	public class DataBase
	{
		/// <summary>
		/// Contains all the valid processes information
		/// </summary>
		private IDictionary updateValues;
		/// <summary>
		/// Empty the database
		/// </summary>
		public static bool bClear = true;
        /// <summary>
        /// Holds the records whose status is NEW or PICK_LIST, under the same Id plus Version key
        /// as updateValues; GetUpdateWithStatus and Delete choose this map by those two statuses.
        /// </summary>
        private IDictionary updateValuesTemp;
        private TvsuLogger tvsuLogger = Tvsu.Util.Log.TvsuLogger.Instance;

		/// <summary>
		/// File where the data will be stored
		/// </summary>
		private const string dbFile = "updates.ser";
		/// <summary>
		/// JSON file that SaveDatabase writes and InitializeDataBase prefers; it holds an array of
		/// two dictionaries, the main map first and the NEW/PICK_LIST map second.
		/// </summary>
		private const string dbFile2 = "updates.json";
		/// <summary>
		/// Staging file for SaveDatabase: the JSON is written here in full and only then moved to
		/// updates.json, so a failed write leaves the previous updates.json in place.
		/// </summary>
		private const string dbFileTemp = "updates_temp.ser";
		/// <summary>
		/// Session folder under the application data folder; InitializeDataBase creates it when it
		/// is missing.
		/// </summary>
		private string dbDirectory = EnvironmentManager.GetAppDataFolder() + @"session\";

		/// <summary>
		/// Singleton object
		/// </summary>
		private static DataBase instance = null;
		/// <summary>
		/// This is the Singleton design pattern. Everytime anyone wants the DataBase, he gets always the same instance.
		/// </summary>
		public static DataBase Instance
		{
			get 
			{
				if(instance == null)
				{
					// The field is assigned before InitializeDataBase runs, so if initialization
					// throws, later calls get this same object back without a second load attempt.
					instance = new DataBase();
					instance.InitializeDataBase();
				}
				return instance;
			}
		}

		/// <summary>
		/// Prevents the class from being instantiated.
		/// </summary>
		private DataBase(){}

		/// <summary>
		/// If something went wrong... clean the file and keep start again
		/// </summary>
		/// <param name="file">the file where the data is stored</param>
		private void RecoverDataBase(string file)
		{
			try
			{
				// Deleting the unreadable file lets the next start open an empty updates.json; a
				// failed delete is only logged.
				File.Delete(file);
			}
			catch(Exception e)
			{
				this.tvsuLogger.Severe("Unable to delete the file", e);
			}
		}

        /// <summary>
        /// Load the information and store it into a file object using
        /// serialization.
        /// </summary>
        /// <param name="file">File to store the information</param>
        private void LoadSerializedDataBase(FileStream file)
        {
            try
            {
                // Only the updates.json path takes the JSON branch; any other stream, which here
                // is the legacy updates.ser opened by InitializeDataBase, is read as a binary
                // object array holding two Hashtables in the same order.
                if(file.Name.Equals(dbDirectory+dbFile2))
                {
                    using (StreamReader r = new StreamReader(file))
                    {
                        // The array must have at least two dictionaries: index 0 fills the main
                        // map and index 1 the NEW/PICK_LIST map.
                        var dic = JsonConvert.DeserializeObject<Dictionary<string,Update>[]>(r.ReadToEnd());
                        this.updateValues = new Hashtable(dic[0].ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                        this.updateValuesTemp = new Hashtable(dic[1].ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                    }
                }
                else
                {
                    // Type resolution during binary deserialization goes through the custom
                    // binder.
                    object[] objects = (object[])(new BinaryFormatter { Binder = new Telrevex.Util.DeserializationBinder() }).Deserialize(file);
                    this.updateValues = (Hashtable)objects[0];
                    this.updateValuesTemp = (Hashtable)objects[1];
                }
                file.Close();
                // Runs after the stream is closed and rebuilds each main record's Package from its
                // XML file, which ShutDownDataBase clears before saving.
                LoadUpdateData();
            }
            catch (Exception e)
            {
                // Load failures are not rethrown: the file is closed and deleted, and
                // InitializeDataBase carries on with the empty maps it created unless
                // deserialization had already replaced them.
                this.tvsuLogger.Severe("An error ocurred while loading the data base", e);
                string absolutePath = string.Empty;
                if (file != null)
                {
                    absolutePath = file.Name;
                    file.Close();
                }
                RecoverDataBase(absolutePath);
            }
        }


		private void InitializeDataBase()
		{
			tvsuLogger.Info("Initializing the DataBase from file: " + dbFile);
			FileStream file = null;
			try
			{
				// Start the private variables
				this.updateValues = new Hashtable();
                // Both maps start empty, so an empty or unreadable file still leaves usable maps
                // behind.
                this.updateValuesTemp = new Hashtable();
                //Check if the file exist, if not, create it. If it exists, and has something stored in there -> loads it to the variable
                if (!Directory.Exists(dbDirectory))
                {
                    DirectoryInfo di = Directory.CreateDirectory(dbDirectory);
                }
                // The legacy binary file is read only when it exists and no JSON file does; the
                // first SaveDatabase afterwards deletes it, leaving only updates.json.
                if (File.Exists(dbDirectory + dbFile) && !File.Exists(dbDirectory + dbFile2))
                {
                    file = new FileStream(dbDirectory + dbFile, FileMode.Open);
                }
                else
                {
                    // OpenOrCreate gives a zero-length updates.json on a first run, which the
                    // length check below treats as nothing to load.
                    file = new FileStream(dbDirectory + dbFile2, FileMode.OpenOrCreate);
                }
				if (file.Length > 0)
				{
					LoadSerializedDataBase(file);
                    // Runs right after loading, so statuses left mid-operation by a previous run
                    // are repaired before any caller reads them.
                    CheckDatabase();
                }
                else
                {
                    // With no stored data the method returns here, so CheckDatabase and
                    // ChangeDeferredStatus are skipped.
                    file.Close();
					return;
				}

				//change the status of deferred updates which defer time is over
				ChangeDeferredStatus();
			}
			catch (Exception e)
			{
				// Unlike load failures, errors here, such as a failed directory creation or file
				// open, are rethrown to the Instance caller after the stream is closed.
				tvsuLogger.Severe("The database could not be initialized.", e);
				if(file != null)
					file.Close();
				throw e;
			}
		}

        /// <summary>
        /// check the reliability of database
        /// </summary>
        private void CheckDatabase()
        {
            try
            {
                tvsuLogger.Info("start check database!");
                // TO_INSTALL is not NEW or PICK_LIST, so these records come from the main map; the
                // earliest InstallDate among them becomes the repair cutoff.
                IList UpdatesWithStatusToInstall = GetUpdateWithStatus(UpdateStatus.TO_INSTALL);
                if (UpdatesWithStatusToInstall != null && UpdatesWithStatusToInstall.Count > 0)
                {
                    tvsuLogger.Info("have to_install updates!");
                    Update[] updates = ((ArrayList)UpdatesWithStatusToInstall).ToArray(typeof(Update)) as Update[];
                    if (updates != null && updates.Length > 0)
                    {
                        // Example: install dates 500, 300 and 800 give a cutoff of 300, so every
                        // main record with InstallDate 300 or later is examined.
                        long mininstalldate = updates[0].InstallDate;
                        foreach (Update u in updates)
                        {
                            if (mininstalldate > u.InstallDate)
                            {
                                mininstalldate = u.InstallDate;
                            }
                        }
                        RestoreDatabaseToCorrectStatus(mininstalldate);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed so a failed check does not stop initialization.
                this.tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.SEVERE, "Exception in CheckDatabase: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// restore the database to correct status, to avoid the tp shutdown unnormally
        /// </summary>
        /// <param name="mininstalldate"></param>
        private void RestoreDatabaseToCorrectStatus(long mininstalldate)
        {
            try
            {
                if (this.updateValues == null)
                {
                    return;
                }
                foreach (DictionaryEntry de in this.updateValues)
                {
                    // Only records at or after the cutoff are touched. Of those, only four
                    // in-progress statuses are mapped to final ones: INSTALLING counts as
                    // succeeded, INSTALL_CANCELING and DOWNLOAD_PAUSING count as failed, and
                    // INSTALL_PAUSING counts as canceled. All other statuses stay as they are.
                    if (((Update)de.Value).InstallDate >= mininstalldate)
                    {
                        if (((Update)de.Value).Status == UpdateStatus.INSTALLING)
                        {
                            ((Update)de.Value).Status = UpdateStatus.INSTALL_SUCCESSFUL;
                        }
                        else if (((Update)de.Value).Status == UpdateStatus.INSTALL_CANCELING)
                        {
                            ((Update)de.Value).Status = UpdateStatus.INSTALL_FAILED;
                        }
                        else if (((Update)de.Value).Status == UpdateStatus.DOWNLOAD_PAUSING)
                        {
                            ((Update)de.Value).Status = UpdateStatus.DOWNLOAD_FAILED;
                        }
                        else if (((Update)de.Value).Status == UpdateStatus.INSTALL_PAUSING)
                        {
                            ((Update)de.Value).Status = UpdateStatus.CANCELED;
                        }
                    }
                }
                // One save after the loop; the records were changed in place inside the main map.
                this.SaveDatabase();
            }
            catch (Exception e)
            {
                this.tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.SEVERE, "Exception in RestoreDatabaseToCorrectStatus: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Copies both Hashtables into typed dictionaries so Json.NET writes string keys and Update
        /// values. A non-string key or non-Update value throws InvalidCastException, which is
        /// logged like any other failure here.
        /// </summary>
        private void SaveDatabase()
        {
            FileStream file = null;
            try
            {
                Dictionary<string, Update> dic = new Dictionary<string, Update>();
                Dictionary<string, Update> dicTemp = new Dictionary<string, Update>();
                foreach (DictionaryEntry de in (Hashtable)this.updateValues)
                {
                    dic.Add((string)(de.Key), (Update)(de.Value));
                }
                foreach (DictionaryEntry de in (Hashtable)this.updateValuesTemp)
                {
                    dicTemp.Add((string)(de.Key), (Update)(de.Value));
                }
                Dictionary<string, Update>[] objects = new Dictionary<string, Update>[2] { dic, dicTemp };
                // FileMode.Create truncates any staging file left by an earlier failed save.
                using (file = new FileStream(dbDirectory + dbFileTemp, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    using (StreamWriter r = new StreamWriter(file))
                    {
                        string serializedObjects = JsonConvert.SerializeObject(objects);
                        r.Write(serializedObjects);
                    }
                }
                // File.Delete does not throw for a missing file, so the first save after migration
                // removes updates.ser and later saves simply replace updates.json.
                File.Delete(dbDirectory + dbFile);
                File.Delete(dbDirectory + dbFile2);
                File.Move(dbDirectory + dbFileTemp, dbDirectory + dbFile2);
                return;
            }
            catch (Exception e)
            {
                // Not rethrown, so callers such as Add or ChangeStatus cannot tell the write
                // failed; the in-memory maps keep the change.
                this.tvsuLogger.Severe("Error saving the database", e);
                return;
            }
            finally
            {
                if (file != null)
                    file.Close();
            }
        }

		/// <summary>
		/// Shutting downd the data base. Closes the file stream.
		/// </summary>
		public void ShutDownDataBase()
		{
			tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.INFO, "Shutting down the DataBase, saving any data into file: " + dbFile);
			// Serializa the data into the file
			try
			{
                // The order matters. When bClear is set, the NEW/PICK_LIST map is emptied before
                // the save and never reaches the file. Main records are written without their
                // packages.
                CleanDatabase();
                DeleteUpdateXmlInformation();
                SaveDatabase();
			}
			catch (Exception e)
			{
				tvsuLogger.Severe("Error shutting down the database", e);
			}
			finally
			{
				// Clearing the field in finally means the next Instance access builds a fresh
				// object and reloads from disk, even when saving failed.
				instance = null;
			}
		}

        
        /// <summary>
        /// Accepts only NEW records, which go into the temp map; any other status throws before
        /// anything is saved. Package must be non-null because the key uses its Version: Id "X"
        /// with Version "2" gives key "X2". A key already present is ignored, but the file is still
        /// saved.
        /// </summary>
        public void Add(Update updateInfo)
        {
            if (updateInfo == null)
            {
                throw new ArgumentNullException("The update information cannot be null");
            }

            if (updateInfo.Status == UpdateStatus.NEW)
            {
                if (!this.updateValuesTemp.Contains(updateInfo.Id + updateInfo.Package.Version))
                {
                    this.updateValuesTemp.Add(updateInfo.Id + updateInfo.Package.Version, updateInfo);
                }
            }
            else
            {
                throw new UpdateStatusNotSupportedException("The status '" + updateInfo.Status.ToString() + "' is not supported");
            }

            this.SaveDatabase();
        }

		/// <summary>
		/// Deletes from the DataBase the update information related with the updateInfo update process
		/// </summary>
		/// <param name="updateInfo">The update information that will be deleted</param>
		public void Delete(Update updateInfo)
		{
			if(updateInfo == null)
			{
				return;
			}

            // The map is chosen by the status the argument carries, not by where the record is
            // stored; removing an absent key does nothing, and the file is saved either way.
            if (updateInfo.Status == UpdateStatus.NEW || updateInfo.Status == UpdateStatus.PICK_LIST)
			{
                this.updateValuesTemp.Remove(updateInfo.Id+updateInfo.Package.Version);
			}
			else
			{
                this.updateValues.Remove(updateInfo.Id+updateInfo.Package.Version);
			}

            this.SaveDatabase();
		}

        /// <summary>
        /// Empties the NEW/PICK_LIST map only while the static bClear flag is true; it does not
        /// save, so the change reaches disk at the next SaveDatabase.
        /// </summary>
        public void CleanDatabase()
        {
            if (bClear)
            {
                this.updateValuesTemp.Clear();
            }
        }

		/// <summary>
		/// Change the status of the update information related with the updateInfo update process
		/// </summary>
		/// <param name="updateInfo">The update that will be modified.</param>
		/// <param name="status">The new status of the update.</param>
		/// <exception cref="ArgumentNullException">If the updateInfo is null</exception>	
		public void ChangeStatus(Update updateInfo, UpdateStatus status)
		{
			if (updateInfo == null)
			{
				throw new ArgumentNullException("The update information cannot be null");
			}
            tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.INFO, "change update " + updateInfo.Id + " status to " + status.ToString());
            
            //update in temp
            if (this.updateValuesTemp.Contains(updateInfo.Id+updateInfo.Package.Version))
			{
                UpdateStatus statusTemp = ((Update)this.updateValuesTemp[updateInfo.Id+updateInfo.Package.Version]).Status;
                // Any status other than NEW or PICK_LIST promotes the record. The argument object
                // itself, not the stored temp object, replaces any main entry with that key, and
                // the temp entry is removed. Example: a NEW record keyed A1 changed to TO_INSTALL
                // ends up only in the main map under A1.
                if (status != UpdateStatus.NEW && status != UpdateStatus.PICK_LIST)
				{
                    ((Update)this.updateValuesTemp[updateInfo.Id + updateInfo.Package.Version]).Status = status;

					updateInfo.Status = status;
                    if (this.updateValues.Contains(updateInfo.Id + updateInfo.Package.Version))
                    {
                        this.updateValues.Remove(updateInfo.Id + updateInfo.Package.Version);
                    }

                    this.updateValues.Add(updateInfo.Id+updateInfo.Package.Version, updateInfo);
                    this.updateValuesTemp.Remove(updateInfo.Id + updateInfo.Package.Version);
				}
				else // then delete it from database
				{ 
                    // Setting NEW or PICK_LIST on a key present in both maps only drops the main
                    // copy when that copy is DECLINED; in that case the temp entry's status is
                    // left unchanged.
                    if (this.updateValues.Contains(updateInfo.Id + updateInfo.Package.Version))
					{
                        this.ManageDeclined(updateInfo);
					}
					else
					{
                        ((Update)this.updateValuesTemp[updateInfo.Id + updateInfo.Package.Version]).Status = status;
					    updateInfo.Status = status;
					}
				}
                SaveDatabase();
				return;
			}

            //update in informer - should not happen
            if (this.updateValues.Contains(updateInfo.Id + updateInfo.Package.Version))
			{
                // A main record set back to NEW or PICK_LIST moves into the temp map as the
                // argument object and leaves the main map.
                if (status == UpdateStatus.NEW || status == UpdateStatus.PICK_LIST)
                {
                    ((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).Status = status;
                    updateInfo.Status = status;

                    if (this.updateValuesTemp.Contains(updateInfo.Id + updateInfo.Package.Version))
                    {
                        this.updateValuesTemp.Remove(updateInfo.Id + updateInfo.Package.Version);
                    }

                    this.updateValuesTemp.Add(updateInfo.Id + updateInfo.Package.Version, updateInfo);
                    this.updateValues.Remove(updateInfo.Id + updateInfo.Package.Version);
                }
                else //update the status variable
                {

                    // Only a change to DEFERRED stamps DeferredDate with the current local time in
                    // ticks; ChangeDeferredStatus measures expiry from this value.
                    if (status == UpdateStatus.DEFERRED)
                        ((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).DeferredDate = DateTime.Now.Ticks;
                    ((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).Status = status;
                    updateInfo.Status = status;
                }
                SaveDatabase();
            }
		}

        /// <summary>
        /// Removes the main entry only when its stored status is DECLINED; any exception, such as
        /// one from a null stored value, is swallowed.
        /// </summary>
        private void ManageDeclined(Update updateInfo)
        {
            try
            {
                if (((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).Status == UpdateStatus.DECLINED)
                {
                    this.updateValues.Remove(updateInfo.Id + updateInfo.Package.Version);
                }
            }
            catch (Exception)
            {
            }
        }

		/// <summary>
		/// Check if any deferred update is expired, if yes change the status to expired
		/// </summary>
		public void ChangeDeferredStatus()
		{
			// Iterates the separate list returned by GetUpdateWithStatus, so ChangeStatus can
			// modify the main map without breaking the loop.
			IList deferredUpdates = GetUpdateWithStatus(UpdateStatus.DEFERRED);
			foreach (Update u in deferredUpdates)
			{
				DateTime dt = new DateTime(u.DeferredDate);
                // Valid_TimeSpan is parsed as a number of days. A record deferred 10 days ago with
                // a value of 7 is 3 days past its window and becomes EXPIRED. A non-numeric value
                // throws FormatException to the caller.
                if (DateTime.Compare(dt.AddDays(double.Parse(EnvironmentManager.Instance.Valid_TimeSpan)), DateTime.Now) < 0)
				{
					ChangeStatus(u, UpdateStatus.EXPIRED);	
				}
			}
		}

        /// <summary>
        /// Delete the expired and not supported updates
        /// </summary>
		public void DeleteExpiredAndNotSupportedUpdates()
		{
			try
			{
				// Update the expired updates
				IList expiredUpdates=GetUpdateWithStatus(UpdateStatus.EXPIRED);
				IList notSupportedUpdates=GetUpdateWithStatus(UpdateStatus.NOT_SUPPORTED);
				// Both lists are gathered before anything is deleted. Each Delete call saves the
				// file, so N matching records cause N writes. EXPIRED and NOT_SUPPORTED are
				// neither NEW nor PICK_LIST, so every removal targets the main map.
				ArrayList  updatesToDelete = new ArrayList(expiredUpdates);
				updatesToDelete.AddRange(notSupportedUpdates);
				
				foreach(Update upd in updatesToDelete)
					Delete(upd);
			}
			catch (Exception e)
			{
				tvsuLogger.Severe("Cannot delete expired and not supported updates", e);
			}
		}

        /// <summary>
        /// update the installdate
        /// </summary>
        /// <param name="updateInfo"></param>
		public void ChangeInstallDate(Update updateInfo, bool changeTemp=false)
        {
            // changeTemp selects the map, and only InstallDate is copied onto the stored object; a
            // key missing from the chosen map leaves everything unchanged and unsaved.
            if (changeTemp)
            {
                if (this.updateValuesTemp.Contains(updateInfo.Id + updateInfo.Package.Version))
                {
                    tvsuLogger.Info(" Change install date to: " + updateInfo.InstallDate.ToString());
                    ((Update)this.updateValuesTemp[updateInfo.Id + updateInfo.Package.Version]).InstallDate = updateInfo.InstallDate;
                    this.SaveDatabase();
                }
            }
            else
            {
                if (this.updateValues.Contains(updateInfo.Id + updateInfo.Package.Version))
                {
                    tvsuLogger.Info(" Change install date to: " + updateInfo.InstallDate.ToString());
                    ((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).InstallDate = updateInfo.InstallDate;
                    this.SaveDatabase();
                }

            }

        }

        /// <summary>
        /// update the HardwareId, use for hardware package
        /// </summary>
        /// <param name="updateInfo"></param>
        /// <param name="changeTemp"></param>
        public void ChangeHardwareId(Update updateInfo, bool changeTemp=false)
        {
            // Same pattern as ChangeInstallDate, copying only HardwareId onto the stored record in
            // the map chosen by changeTemp.
            if (changeTemp)
            {
                if (this.updateValuesTemp.Contains(updateInfo.Id + updateInfo.Package.Version))
                {
                    tvsuLogger.Info(" Change HardwareId to: " + updateInfo.HardwareId);
                    ((Update)this.updateValuesTemp[updateInfo.Id + updateInfo.Package.Version]).HardwareId = updateInfo.HardwareId;
                    this.SaveDatabase();
                }
            }
            else
            {
                if (this.updateValues.Contains(updateInfo.Id + updateInfo.Package.Version))
                {
                    tvsuLogger.Info(" Change HardwareId to: " + updateInfo.HardwareId);
                    ((Update)this.updateValues[updateInfo.Id + updateInfo.Package.Version]).HardwareId = updateInfo.HardwareId;
                    this.SaveDatabase();
                }
            }
        }

		/// <summary>
		/// Gets the update stored in the database
		/// </summary>
		/// <returns>a clone of the real object</returns>
		/// <exception cref="UpdateNotFoundException">If the update information is not present in the DataBase</exception>
		/// <exception cref="ArgumentNullException">If the updateInfo is null</exception>
		public Update GetUpdate(Update updateInfo)
		{
			if (updateInfo == null)
			{
				throw new ArgumentNullException("The update information cannot be null");
			}
			Update u = null;
			
			// The temp map is checked first, so when a key exists in both maps the temp record is
			// the one returned.
			if (this.updateValuesTemp.Contains(updateInfo.Id+updateInfo.Package.Version))
			{
                u = (this.updateValuesTemp[updateInfo.Id + updateInfo.Package.Version] as Update);
			}
			else if (this.updateValues.Contains(updateInfo.Id+updateInfo.Package.Version))
			{
                u = (this.updateValues[updateInfo.Id + updateInfo.Package.Version] as Update);
			}
			
			if (u == null)
			{
				throw new UpdateNotFoundException("The update " + updateInfo + "' was not found in the database");
			}

			return u.CloneUpdate(); // returns a clone of the object
		}

		/// <summary>
		/// Gets all the updates with the given status, from the database
		/// </summary>
		/// <param name="status">the status of the update to get</param>
		/// <returns>a list containing the updates with the given status</returns>
		public IList GetUpdateWithStatus(UpdateStatus status)
		{
			IList updates = new ArrayList();
            IDictionary updateValuesTmp = new Hashtable();
            // NEW and PICK_LIST are searched only in the temp map and every other status only in
            // the main map, so a record whose status does not match its map is not returned.
            if (status == UpdateStatus.NEW || status == UpdateStatus.PICK_LIST)
			{
                updateValuesTmp = this.updateValuesTemp;
			}
			else
			{
                updateValuesTmp = this.updateValues;
			}

            foreach (DictionaryEntry de in updateValuesTmp)
			{
				Update u = (Update)de.Value;
				if (u.Status == status)
				{
					updates.Add(u.CloneUpdate());
				}
			}
			return updates;
		}


		#region AUXILIAR FUNCTIONS

		/// <summary>
		/// Loads the serialized information.
		/// </summary>
		public void LoadUpdateData()
		{
			if (this.updateValues == null)
			{
				this.tvsuLogger.Info("There is no data to load");
				return;
			}

			// Entries to drop are collected and removed after the loop, because removing from a
			// Hashtable while enumerating it throws InvalidOperationException.
			IList toBeDeletedUpdates = new ArrayList();
			// Only the main map is processed; temp records keep whatever Package was deserialized.
			foreach(DictionaryEntry de in this.updateValues)
			{
				Update u = (Update)de.Value;
				if(u != null)
				{
					try
					{
                        // String concatenation turns null parts into empty strings, so a record
                        // with neither value gives an empty path and is dropped by the length
                        // check.
                        String xmlFile = u.LocalPath + u.FileName;

                        if (xmlFile == null || xmlFile.Trim().Length < 2 || !File.Exists(xmlFile))
                        {
                            toBeDeletedUpdates.Add(de);
                            continue;
                        }

                        this.tvsuLogger.Severe("Loading the Update: " + xmlFile);

                        using (PackageProcessor processor = new PackageProcessor())
                        {
                            
                            processor.File = xmlFile;
                            //Validat file before load - Start
                            String str = System.IO.File.ReadAllText(xmlFile, System.Text.Encoding.UTF8);
                            XMLFileValidator validator = new XMLFileValidator();
                            // With XmlResolver set to null, loading the document does not fetch
                            // external resources.
                            XmlDocument xmlDocument = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                            xmlDocument.LoadXml(str);

                            TrustStatus status = validator.GetTrustStatus(xmlDocument);
                            // When package signature checking is enabled and the XML is not
                            // verified, the record's whole LocalPath folder is deleted recursively
                            // and the record is dropped from the main map.
                            if (EnvironmentManager.Instance.PackageSignature && status != TrustStatus.TD_TRUST_STATE_VERIFIED)
                            {
                                tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.INFO, string.Format("Fail to validate {0}. Cannot process package because the xml file digital signature is invalid", xmlFile));
                                Directory.Delete(u.LocalPath, true);
                                toBeDeletedUpdates.Add(de);
                                continue;
                            }
                            //Validat file before load - End
                            FileStream fs = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                            processor.LoadFromFile(fs);
                            fs.Close();
                            u.Package = processor.Package;
                        }
					}
					catch (Exception e)
					{
						// A failure for one record is logged and that record is kept with its
						// previous Package, so loading continues with the others.
						this.tvsuLogger.Severe("Unable to load the update" + u.LocalPath + u.FileName , e);
					}
				}
			}

			foreach(DictionaryEntry de in toBeDeletedUpdates)
				updateValues.Remove(de.Key);
		}

		/// <summary>
		/// Clears Package on each non-null main record so the shutdown save writes them without
		/// package content; LoadUpdateData rebuilds it on the next load, and the stored keys are
		/// unaffected.
		/// </summary>
		private void DeleteUpdateXmlInformation()
        {
            foreach (DictionaryEntry de in this.updateValues)
            {
                Update u = (Update)de.Value;
                if (u != null)
                {
                    this.tvsuLogger.Severe("Processing the Update: " + u.Id);
                    u.Package = null;
                }
            }
        }

        /// <summary>
        /// the database is reloaded, which used by the check update reassembly
        /// </summary>
        /// <param name="updArr"></param>
		public void ReloadUpdates(Update[] updArr)
		{
			// Adds records under Id plus Version only when the key is new, keeping existing
			// entries. Nothing is saved here, so the additions reach disk at the next
			// SaveDatabase. Each record needs a non-null Package.
			foreach(Update u in updArr)
			{
                if (!this.updateValues.Contains(u.Id+u.Package.Version))
				{
                    this.updateValues.Add(u.Id+u.Package.Version, u);
				}
			}
		}


		/// <summary>
		/// Check if the status of any pause update is cancel, then convert the status 
		/// to PickList. It runs after the package is checked from support center
		/// </summary>
		public void DeletePauseUpdates()
		{
			try
			{
				// Update the cancel updates
				IList cancelUpdates=GetUpdateWithStatus(UpdateStatus.INSTALL_PAUSE_CANCEL);
                // Records in these two statuses live in the main map, so ChangeStatus to PICK_LIST
                // moves each one into the temp map and saves after every move.
                IList deferredUpdates = GetUpdateWithStatus(UpdateStatus.INSTALL_PAUSE_CANCEL_DEFERRED);
                ArrayList updatesToDelete = new ArrayList(cancelUpdates);
                updatesToDelete.AddRange(deferredUpdates);
				
				foreach(Update upd in updatesToDelete)
				{
					ChangeStatus(upd, UpdateStatus.PICK_LIST);
				}
			}
			catch (Exception e)
			{
				tvsuLogger.Severe("Cannot delete paused updates", e);
			}
		}

        #endregion
    }
}
