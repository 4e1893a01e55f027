/*
 * Watches a configured source directory for XML movie descriptions and turns each new one into a
 * movie asset in a destination bin, moving the media files it references alongside. The
 * constructor reads registry settings, checks the licence, prepares credentials, logger, media
 * manager and transfer queue, records the newest XML already present, and only then starts a
 * background polling thread. Each poll runs FindNewFiles, which starts one thread per new XML
 * file; that thread waits until the file is readable and calls DoImportFile. DoImportFile builds a
 * source-to-destination file map, generates movie XML while writing index files per track, creates
 * the asset, moves media and index files, and deletes the XML, rolling back moved media and the
 * partial asset on failure. The fields m_lastCreateTime, m_lastCreateFile and m_doneFiles carry
 * which files were already dispatched from one poll to the next, and m_stopImportMonitorFlag ends
 * the poll loop and the per-file wait loops.
 */
using System;
using System.IO;
using System.Xml;
using Interop.LicenseServer;
using Interop.IndexFileGenerator;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.Editor;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Utility.ServerUtil;

namespace MovieHotBin
{
    /// <summary>
    /// All work starts from the constructor; StopImportMonitor is the only stop control and it only
    /// sets a flag that running loops check.
    /// </summary>
    public class MovieHotBin
    {
        /// <summary>
        /// Directory that is polled for XML files; media FileName values in the XML are resolved
        /// relative to it.
        /// </summary>
        private string m_sourceBin = string.Empty;
        /// <summary>
        /// Bin name taken from the registry in "first\rest" form; ImportFile and SetMediaManager
        /// split it at the first backslash, and asset names use it with forward slashes.
        /// </summary>
        private string m_destBin = string.Empty;
        /// <summary>
        /// Purge age: read in days, converted to seconds in the constructor before FindNewFiles
        /// compares file ages with it.
        /// </summary>
        private int m_fileDelIntvl;
        /// <summary>
        /// Poll interval: read in seconds, converted to milliseconds in the constructor because
        /// Thread.Sleep takes milliseconds.
        /// </summary>
        private int m_newFileIntvl;
        /// <summary>
        /// Newest XML creation time seen so far; FindNewFiles treats files created after its
        /// snapshot of this value as new.
        /// </summary>
        private DateTime m_lastCreateTime = DateTime.MinValue;
        /// <summary>
        /// The file whose creation time set m_lastCreateTime, so a later pass that sees an equal
        /// time can skip it.
        /// </summary>
        private string m_lastCreateFile = string.Empty;
        /// <summary>
        /// Set by StopImportMonitor; read by the poll loop and by the file-readable wait loop in
        /// ImportFile.
        /// </summary>
        private bool m_stopImportMonitorFlag = false;
        /// <summary>
        /// Other XML files sharing exactly the recorded newest creation time that have already been
        /// seen; FindNewFiles copies and empties it at the start of each pass and rebuilds it while
        /// scanning.
        /// </summary>
        private ArrayList m_doneFiles;
        /// <summary>
        /// Token obtained from the credentials built in the constructor.
        /// </summary>
        private int m_hUserToken;

        /// <summary>
        /// May be null; the poll loop does no importing until it is set.
        /// </summary>
        private IXfrQueue m_iXfrQueue;
        /// <summary>
        /// Used to create the destination bin and to check, create and delete movie assets.
        /// </summary>
        private IMediaMgr m_iMediaMgr;
        /// <summary>
        /// Stays null if CreateLog returns null; LogMessage and LogMessageAndThrowException then
        /// write to the Windows event log instead.
        /// </summary>
        private IAppServerLog m_logger;

		/// <summary>
		/// Each setup step throws on failure, so a constructed object always has valid settings,
		/// credentials, media manager and destination bin; the logger is set only after the
		/// credential step, so earlier failures go to the event log.
		/// </summary>
		public MovieHotBin(IAppServer iAppServer, IXfrQueue iXfrQueue)
        {
			string RegKeyXmlImport = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\XmlImport";
			// A missing Enable value yields null and counts as enabled; only a present value that
			// converts to false stops startup.
			object value = Registry.GetValue(RegKeyXmlImport, "Enable", null);
			if (value != null && !Convert.ToBoolean(value))
			{
				throw new Exception("XmlImport is not enabled");
			}
			// Checked before any settings are read, so an unlicensed system fails without touching
			// directories or the media manager.
			if (!IsLicensed())
            {
                throw new Exception("GrassValley XML Movie Import is not licensed");
            }
            // Missing values fall back to empty strings or 0, which the check below rejects.
            m_sourceBin = (string)Registry.GetValue(RegKeyXmlImport, "SrcBin", "");
            m_destBin = (string)Registry.GetValue(RegKeyXmlImport, "DstBin", "");
            m_fileDelIntvl = Convert.ToInt32(Registry.GetValue(RegKeyXmlImport, "DelInterval", 0));
            m_newFileIntvl = Convert.ToInt32(Registry.GetValue(RegKeyXmlImport, "PollInterval", 0));
            // All four settings are required; an interval of zero is treated the same as an unset
            // one.
            if (m_sourceBin == "" || m_destBin == "" || m_fileDelIntvl == 0 || m_newFileIntvl == 0)
            {
                LogMessageAndThrowException("GrassValley XML Movie Import failed to start because it has not been configured correctly.");
            }
            // Days to seconds, e.g. a DelInterval of 7 becomes 7 * 24 * 60 * 60 = 604800.
            m_fileDelIntvl = m_fileDelIntvl * 24 * 60 * 60;
            // Seconds to milliseconds, e.g. a PollInterval of 5 becomes 5000.
            m_newFileIntvl = m_newFileIntvl * 1000;

            //create source bin in case it does not exist
            try
            {
                // Creating the directory here lets the first GetFiles call in
                // GetLastCreatedFileInfo succeed even on a fresh setup.
                if (!Directory.Exists(m_sourceBin))
                {
                    Directory.CreateDirectory(m_sourceBin);
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Unable to open the source directory. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }

            //create user context for login
            try
            {
				GrassValley.Mseries.Security.UserCredentials uc = null;
                string strHostName;
                string strShareName;
                // A non-empty host and share means the media storage is reached through a share,
                // which needs delegate user credentials from the registry; otherwise a fixed local
                // account is used.
                ServerUtil.GetFileSystemPath(out strHostName, out strShareName);
                if ((strHostName.Length > 0) && (strShareName.Length > 0))
                {
                    string strDomain;
                    string strUserName;
                    string strPassword;
                    ServerUtil.GetDelegateUserInfo(out strDomain, out strUserName, out strPassword);
                    // User name and password are both required; an empty domain is passed through
                    // unchanged.
                    if ((strUserName.Length == 0) || (strPassword.Length == 0))
                    {
						throw new Exception("CIFS attached storage, not delegate user information found in the registry.");
					}

                    uc = new GrassValley.Mseries.Security.UserCredentials(strUserName, strPassword, strDomain, false);
                }
                else
                {
                    //NAS attached storage, use default user credential
					uc = new GrassValley.Mseries.Security.UserCredentials("movie", "<default-password>", ".", false);
                }
				// Any failure in this block, including the missing-delegate case above, is turned
				// into a logged startup failure by the catch below.
				m_hUserToken = uc.GetUserToken();
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Setting UserCredentials failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }

            // The logger is set first so messages from SetMediaManager reach it; SetMediaManager
            // throws when no media manager is returned or the destination bin cannot be prepared.
            SetAppServerLog(iAppServer);
            SetMediaManager(iAppServer);
            SetTransferQueue(iXfrQueue);

            //initialize the monitor thread
            m_doneFiles = new ArrayList();
            // m_doneFiles has to exist before this call because GetLastCreatedFileInfo adds to it.
            try
            {
                // Seeds the newest creation time and tie list from files already in the source
                // directory, so XML files present at startup are not imported; they only become
                // candidates for age-based purging.
                GetLastCreatedFileInfo();
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("GetLastCreateFileInfo throws exception. GrassValley XML Movie Import failed to start. Exception: {0}", ex.Message));
            }

            // Reset before the thread starts so the poll loop runs even if a flag was set earlier.
            m_stopImportMonitorFlag = false;
            Thread importMonitorThread;
            try
            {
                importMonitorThread = new Thread(new ThreadStart(ImportMonitor));
                // A background thread does not keep the process alive once foreground threads end.
                importMonitorThread.IsBackground = true;
                importMonitorThread.Start();
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Creating and starting new thread for ImportMonitor failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }
        }

        public void StopImportMonitor()
        {
            // The poll loop notices the flag only after its current sleep and FindNewFiles pass
            // finish; imports already inside DoImportFile are not interrupted.
            LogMessage(EntryPtMsgType.Information, "StopImportMonitor is called");
            m_stopImportMonitorFlag = true;
        }

        /// <summary>
        /// Poll loop run on the background thread; it exits when the stop flag is set or when an
        /// exception escapes the inner handling.
        /// </summary>
        private void ImportMonitor()
        {
            try
            {
                // Counts polls made while the transfer queue is still null.
                int nXferQueueRetries = 0;
                while (!m_stopImportMonitorFlag)
                {
                    // Sleeps before the first check, so the first scan happens one full interval
                    // after startup.
                    Thread.Sleep(m_newFileIntvl);

                    // The queue is only checked for null; SetTransferQueue is public, so a later
                    // caller can supply it while this loop is still waiting.
                    if (m_iXfrQueue == null)
                    {
                        //Movie Hotbin is starting with DirectDB setting. XferQueueService has not been started.
                        //Wait for a while to find the same as xfer queue is not avaialble
                        if (nXferQueueRetries == 10)
                        {
                            // Reached on the eleventh poll with a null queue (the counter runs 0
                            // to 9 first), e.g. about 55 seconds after start with a 5-second
                            // interval; the loop then exits at its next condition check.
                            LogMessage(EntryPtMsgType.Error, "XfrQueue is not initialized. GrassValley XML Movie Inport Service failed.");
                            StopImportMonitor();
                        }
                        nXferQueueRetries++;
                        continue;
                    }

                    try
                    {
                        // A failing pass is logged and the loop carries on with the next poll.
                        FindNewFiles();
                    }
                    catch (Exception fnfe)
                    {
                        string errMsg = string.Format("FindNewFiles throws exception. Ex: {0}", fnfe.Message);
                        LogMessage(EntryPtMsgType.Exception, errMsg);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for errors outside the inner try, e.g. a negative poll interval
                // other than -1 makes Thread.Sleep throw, which ends polling for good.
                LogMessage(EntryPtMsgType.Error, string.Format("FileImportWatcher has stopped unexpectedly. No more files will be imported. Ex: {0}", e.Message));
            }
        }

        /// <summary>
        /// Classifies each XML file against a snapshot of the previous pass: newer than the
        /// snapshot time means import; equal time means import unless it was the recorded file or
        /// in the snapshot tie list; older means purge once past the delete age and not read-only.
        /// Files in between are left alone. Each import runs on its own thread, and the method does
        /// not wait for any of them.
        /// </summary>
        public void FindNewFiles()
        {
            // The tie list is copied and then emptied, so this pass rebuilds it only with files
            // matching the newest time found in this pass.
            int nDoneFiles = m_doneFiles.Count;
            string[] arrDoneFiles = new string[0];
            DateTime lastCreateTimeBackup = m_lastCreateTime;
            string lastCreateFileBackup = m_lastCreateFile;

            if (nDoneFiles > 0)
            {
                arrDoneFiles = new string[nDoneFiles];
                m_doneFiles.CopyTo(arrDoneFiles);
                m_doneFiles.RemoveRange(0, nDoneFiles);
            }

            // Taken before the listing, so every listed file was created no later than this
            // moment.
            DateTime listTime = DateTime.Now;
            string[] fileNames = Directory.GetFiles(m_sourceBin);
            bool processedFile = false;
            foreach (string fileName in fileNames)
            {
                FileInfo fi = new FileInfo(fileName);
                // The comparison is ordinal, so only the exact lower-case extension ".xml" is
                // picked up; ".XML" files are ignored and never purged.
                if (fi.Extension != ".xml")
                {
                    continue;
                }
                else if (fi.CreationTime > lastCreateTimeBackup)
                {   
                    //File is newly created in the last check cycle, import it
                    if (fi.CreationTime > m_lastCreateTime)
                    {
                        // Example: snapshot time 10:00:00 and two files created at 10:00:05; the
                        // first raises the time and becomes m_lastCreateFile, the second matches
                        // the new time and joins m_doneFiles, both are dispatched, and the next
                        // pass skips both through the equal-time branch.
                        m_lastCreateTime = fi.CreationTime;
                        m_lastCreateFile = fileName;
                    }
                    else if (fi.CreationTime == m_lastCreateTime)
                    {
                        //another possible duplicate file for processing.
                        m_doneFiles.Add(fileName);
                    }
                    // Stops the reset at the end of the loop body from moving m_lastCreateTime to
                    // listTime for the rest of this pass.
                    processedFile = true;

                    // Each file gets its own background thread, so several imports can run at
                    // once.
                    Thread importFileThread = new Thread(new ParameterizedThreadStart(ImportFile));
                    importFileThread.IsBackground = true;
                    importFileThread.Start(fileName);
                }
                else if (fi.CreationTime == lastCreateTimeBackup)
                {  
                    // This file carries the same creation time as the snapshot; it was already
                    // handled if it is the recorded file or was in the tie list taken at the start
                    // of the pass.
                    bool bFileProcessed = false;
                    if (fileName == lastCreateFileBackup)
                    {
						bFileProcessed = true;
					}
					else
					{
						// Linear search over the snapshot; the list holds only files with an
						// identical creation time, so it is normally short.
						for (int i = 0; i < arrDoneFiles.Length; i++)
                        {
                            if (arrDoneFiles[i] == fileName)
                            {
                                bFileProcessed = true;
                                break;
                            }
                        }
                        
                    }

                    // A file with the snapshot time that was not seen before, e.g. one copied in
                    // with a preserved timestamp, is dispatched here.
                    if (!bFileProcessed)
                    {
                        //this file has not been processed.
                        processedFile = true;
                     
                        Thread importFileThread = new Thread(new ParameterizedThreadStart(ImportFile));
                        importFileThread.IsBackground = true;
                        importFileThread.Start(fileName);
                    }
				}
				//Purge failed files from the source bin
				else if (fi.CreationTime.AddSeconds(m_fileDelIntvl) < DateTime.Now && !fi.IsReadOnly)
				{
					// Example: with a DelInterval of 7 days, an XML created 8 days ago that was
					// never imported is deleted; read-only files are kept.
					try
					{
						File.Delete(fileName);
						LogMessage(EntryPtMsgType.Information, string.Format("Purged import file {0}", fileName));
					}
					catch (Exception ex)
					{
						// A failed delete is logged and the scan goes on with the next file.
						LogMessage(EntryPtMsgType.Error, string.Format("Failed to purge import file {0}. Ex: {1}", fileName, ex.Message));
					}
				}
                
                // Runs after every file, so while nothing has been dispatched in this pass the
                // stored time moves to listTime; a later file in the same pass then raises it only
                // if created after listTime. A pass with no new files therefore advances the
                // threshold to when its listing began.
                if (!processedFile)
                {
                    m_lastCreateTime = listTime;
                }
            }
        }

        /// <summary>
        /// Thread entry point; every exception is caught and logged here, since an unhandled
        /// exception on this thread would end the process.
        /// </summary>
        private void ImportFile(Object fileNameObj)
        {
            try
            {
                string strFileName = (string)fileNameObj;
                // Example: m_destBin "default\news" and file "C:\src\clip1.xml" give index 7 and
                // the name "clip1", so the path becomes "default\media\news\clip1.cmf"; it has no
                // root, so file calls resolve it against the process's current directory.
                int index = m_destBin.IndexOf('\\');
                // FindNewFiles only dispatches names ending in ".xml", so this finds the extension
                // and the substring below is the base name.
                int last = strFileName.LastIndexOf(".xml");
                int lastSlash = strFileName.LastIndexOf(Path.DirectorySeparatorChar);

                string destFilePath = string.Format("{0}{3}media{3}{1}{3}{2}.cmf",
                    m_destBin.Substring(0, index), m_destBin.Substring(index + 1),
                    strFileName.Substring(lastSlash + 1, last - lastSlash - 1), Path.DirectorySeparatorChar);

                LogMessage(EntryPtMsgType.Information, string.Format("DestFilePath is {0}", destFilePath));

                // An existing but empty .cmf directory does not block the import; only one that
                // already holds files does.
                if (Directory.Exists(destFilePath))
                {
                    FileInfo[] destFiles = new DirectoryInfo(destFilePath).GetFiles();
                    if (destFiles.Length > 0)
                    {
                        //movie already exists, quit the import
                        throw new Exception(string.Format("Destination aleady contains clip {0}. Will not import {1}",
                            strFileName.Substring(lastSlash + 1, last - lastSlash - 1), strFileName));
                    }
                }

                // Waits until the XML can be opened for reading while sharing read only, which
                // fails while another process still holds it open for writing, e.g. during a copy.
                while (!m_stopImportMonitorFlag)
                {
                    bool fileLockedForWrite = false;
                    FileStream fs;
                    try
                    {
                        fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        fs.Close();
                    }
                    catch (Exception)
                    {
                        fileLockedForWrite = true;
                    }

                    if (fileLockedForWrite)
                    {
                        // Checks again every 15 seconds until the file opens or the stop flag is
                        // set.
                        Thread.Sleep(15000);
                        continue;
                    }

                    break;
                }

                // Runs after the wait loop ends, whether the file became readable or the stop flag
                // was set.
                DoImportFile(strFileName, destFilePath);
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.Error, string.Format("ImportFile({0}) exception. Ex: {1}", fileNameObj, e.Message));
            }
        }

        /// <summary>
        /// Each step can throw into the outer catch, after which the code below detaches any open
        /// editor and, when IsImportSuccessful is still false, moves media back and deletes a
        /// partly created asset.
        /// </summary>
        private void DoImportFile(string xmlFileName, string destFilePath)
        {
            bool IsImportSuccessful = false;
            // Key is the FileName exactly as written in the XML, value is the full destination
            // path; it is only used to move media back after a failure.
            Hashtable fileMap = new Hashtable();
            GrassValley.Mseries.Editor.ISimpleEditor2 movieEditor = null;
            string assetName = "";

            try
            {
                FileInfo fi = new FileInfo(xmlFileName);
                // Returns before anything is created, so no cleanup is needed; the XML stays in
                // the source directory until the purge age deletes it.
                if (fi.Length == 0)
                {
                    LogMessage(EntryPtMsgType.Error, string.Format("{0} file size is 0. Will not import it", xmlFileName));
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                // Binds the prefix "ns" to the namespace the documents use, because XPath needs a
                // prefix to match elements in a default namespace; every query below uses it.
                nsmgr.AddNamespace("ns", "PdrDB__1.0");
                doc.Load(xmlFileName);

                // Build the map between the source files and the destination files names
                BuildFileMap(doc, nsmgr, destFilePath, fileMap);

                // GenerateMovieXml also writes an index file next to each source media file as it
                // builds the track XML.
                string movieXml, strVideoFormat, strMovieName;
                int nDropFrame;
                // Generates the movie xml and creates the index file(s)
                GenerateMovieXml(doc, nsmgr, out movieXml, out strVideoFormat, out nDropFrame, out strMovieName, fileMap);

                // Example: m_destBin "default\news" and movie name "Game" give
                // "edl/cmf//local/default/news/Game".
                assetName = string.Format("edl/cmf//local/{0}/{1}",
                    m_destBin.Replace('\\', '/'), strMovieName);

                // Writes the whole generated movie XML to the Windows event log as an information
                // entry.
                EventLog.WriteEntry("MovieHotBin", movieXml);

                //Rename files inside XML and write the XML to CMF file first
                if (!m_iMediaMgr.AssetExists(assetName))
                {
                    // The asset is created before any media moves, so a failure in RenameFiles
                    // leaves an attached editor and a set assetName, which the cleanup below uses
                    // to detach and delete it.
                    movieEditor = (GrassValley.Mseries.Editor.ISimpleEditor2)m_iMediaMgr.CreateEditor(assetName);
                    movieEditor.FromXml(movieXml);
                    // Runs after FromXml succeeds, so media files leave the source directory only
                    // once the asset has accepted the XML.
                    RenameFiles(doc, nsmgr, destFilePath);
                    LogMessage(EntryPtMsgType.Information, string.Format("New movie '{0}' is created successfully", assetName));
                    // ClearConstructionState
                    movieEditor.SetProperty("clearconstructionstate", 8388608);
                    // Clearing the reference afterwards keeps the cleanup below from detaching the
                    // same editor a second time.
                    movieEditor.Detach();
                    movieEditor = null;

                    // Set before the XML is deleted, so a failed delete does not roll back an
                    // import whose asset and media are already in place.
                    IsImportSuccessful = true;
                }
                else
                {
                    //movie already exists, keep it and quit the import
                    assetName = string.Empty;
                    // assetName was cleared just above so the rollback does not delete the
                    // existing asset of the same name; no media has been moved yet at this point.
                    throw new Exception(string.Format("Destination already contains movie {0}. Will not import {1}", strMovieName, xmlFileName));
                }

                //Delete the xml file after un-locking movie asset CMF file
                try
                {
					// Credentials are rebuilt the same way as in the constructor, and the XML is
					// deleted while impersonating that user.
					GrassValley.Mseries.Security.UserCredentials uc = null;
                    string strHostName;
                    string strShareName;
                    ServerUtil.GetFileSystemPath(out strHostName, out strShareName);
                    if ((strHostName.Length > 0) && (strShareName.Length > 0))
                    {
                        string strDomain;
                        string strUserName;
                        string strPassword;
                        ServerUtil.GetDelegateUserInfo(out strDomain, out strUserName, out strPassword);
                        if ((strUserName.Length == 0) || (strPassword.Length == 0))
                        {
						    throw new Exception("CIFS attached storage, not delegate user information found in the registry.");
					    }
						uc = new GrassValley.Mseries.Security.UserCredentials(strUserName, strPassword, strDomain, false);
                    }
                    else
                    {
                        //NAS attached storage, use default user credential
                        uc = new GrassValley.Mseries.Security.UserCredentials("movie", "<default-password>", ".", false);
                    }

					if (uc != null)
					{
						// Impersonation lasts only for the using block and is reverted when its
						// handle is disposed.
						using (uc.Impersonate())
						{
							File.Delete(xmlFileName);
						}
					}
					else
					{
						throw new Exception(string.Format("Create UserCredentials failed. XML File {0} will not be deleted", xmlFileName));
					}
				}
                catch (Exception de)
                {
                    // Logged here as information, then rethrown so the outer catch logs it again
                    // as an error; no rollback follows because IsImportSuccessful is already true.
                    LogMessage(EntryPtMsgType.Information, string.Format("Delete XML file {0} failed. Ex: {1}", xmlFileName, de.Message));
                    throw de;
                }
            }
            catch (Exception e)
            {
                // The exception stops here; execution continues into the cleanup below instead of
                // propagating to ImportFile.
                LogMessage(EntryPtMsgType.Error, string.Format("DoImportFile() exception for file {0}. Ex: {1}", xmlFileName, e.Message));
            }

            //if failure happened, clean up file and diretory info with fileMap, fileMap.value is new path
            if (movieEditor != null)
            {
                // Only non-null when a failure happened between CreateEditor and the normal
                // Detach.
                movieEditor.Detach();
                movieEditor = null;
            }

            if (!IsImportSuccessful)
            {
                // Copy without deleting, once we are sure it shows up, then we can switch to a cut operation
                try
                {
                    // Moves each media file that reached its destination back to the source
                    // directory under the name from the XML; entries whose destination file does
                    // not exist are skipped.
                    IDictionaryEnumerator ite = fileMap.GetEnumerator();
                    while (ite.MoveNext())
                    {
                        try
                        {
                            string strOrigFilePath = (string)ite.Key;
                            string strOrigFileName = Path.Combine(m_sourceBin, strOrigFilePath);
                            string strNewFilePath = (string)ite.Value;
                            if (File.Exists(strNewFilePath))
                            {
                                File.Move(strNewFilePath, strOrigFileName);
                                LogMessage(EntryPtMsgType.Information, string.Format("Clean up media file from {0} to {1}.", strNewFilePath, strOrigFileName));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage(EntryPtMsgType.Error, string.Format("Failed to clean up media file {0}. Ex: {1}", ite.Value, ex.Message));
                            // One file that cannot be moved back does not stop the others from
                            // being tried.
                            continue;
                        }
                    }
                }
                catch
                {
                    LogMessage(EntryPtMsgType.Error, string.Format("Failed to clean up media files after the failed import."));
                }

                //Delete partially-import movie asset
                try
                {
                    // Empty when the failure happened before the asset name was built or when the
                    // asset already existed, so no asset is deleted in those cases.
                    if (assetName.Length > 0)
                    {
                        m_iMediaMgr.DeleteAsset(assetName);
                    }
                }
                catch
                {
                    LogMessage(EntryPtMsgType.Error, string.Format("Failed to delete {0} after the failed import.", assetName));
                }
            }

            fileMap.Clear();
        }

        /// <summary>
        /// Reads the Movie element's attributes, builds an open Movie header, appends XML for each
        /// Track and closes it inside a fixed document wrapper. A missing Movie element or
        /// attribute surfaces as a wrapped exception. nDropFrame is overwritten by every Track, so
        /// it ends up with the last track's value, which is 0 unless that track is a timecode
        /// track.
        /// </summary>
        private void GenerateMovieXml(XmlDocument xmlDoc, XmlNamespaceManager nsmgr,
            out string strMovieXml, out string strVideoFormat, out int nDropFrame, out string strMovieName, Hashtable fileMap)
        {
            strMovieXml = string.Empty;
            strVideoFormat = string.Empty;
            strMovieName = string.Empty;
            nDropFrame = 0;

            try
            {
                // Extract the Movie element
                XmlNode movieElem = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
                strVideoFormat = movieElem.Attributes["VideoFormat"].Value;
                strMovieName = movieElem.Attributes["MovieName"].Value;

                // Parsed to int so they are written back as plain integers; non-numeric text
                // throws and fails the import.
                int MarkIn = Convert.ToInt32(movieElem.Attributes["MarkIn"].Value);
                int MarkOut = Convert.ToInt32(movieElem.Attributes["MarkOut"].Value);

                // Create Movie header
                string strMovieHeader = string.Format("<Movie MovieName=\"{0}\" MarkIn=\"{1}\" MarkOut=\"{2}\" VideoFormat=\"{3}\">", SecurityElement.Escape(strMovieName), MarkIn, MarkOut, strVideoFormat);
                strMovieHeader += "<Attributes Construction=\"StreamConstruction\" />";

                // Extract the Track
                XmlNodeList tracks = movieElem.SelectNodes("ns:Track", nsmgr);
                // With no Track elements the movie XML holds only the header and its attributes.
                if (tracks.Count != 0)
                {
                    // Create index file generator
                    IndexFileGenObjClass idxFileGen = new IndexFileGenObjClass();

                    //foreach track, generate the track XML pieces
                    foreach (XmlNode track in tracks)
                    {
                        strMovieHeader += FormTrackXmlDocument(idxFileGen, xmlDoc, nsmgr, track, strVideoFormat, out nDropFrame, fileMap);
                    } // end Track loop
                }  

                // The header was left open, so the closing Movie tag is added here before the
                // wrapper is closed.
                strMovieXml = string.Format("<?xml version=\"1.0\" ?> <XML xmlns=\"PdrDB__1.0\"> <Header Version=\"1.0\" /> <Data>{0}</Movie></Data></XML>", strMovieHeader);
            }
            catch (Exception ex)
            {
                // Wrapping keeps only the message, so messages nest, e.g. "GenerateMovieXml()
                // exception. Ex: FormTrackXmlDocument() Exception. Ex: ...".
                throw new Exception(string.Format("GenerateMovieXml() exception. Ex: {0}", ex.Message));
            }
        }    

        private string GetIndexFileName(string strMediaFile)
        {
            try
            {
                // Uses the last dot anywhere in the path; no dot, or a dot as the first character,
                // throws.
                int dotPeriod = strMediaFile.LastIndexOf('.');
                if (dotPeriod <= 0)
                {
                    throw new Exception(string.Format("Invalid media file name '{0}'.", strMediaFile));
                }
                // Example: "C:\src\clip.mxf" becomes "C:\src\clip_mxf.idx"; if only a directory
                // name holds a dot, "C:\a.b\clip" becomes "C:\a_b\clip.idx".
                string strIdxFile = string.Format("{0}_{1}.idx", strMediaFile.Substring(0, dotPeriod), strMediaFile.Substring(dotPeriod + 1));
                return strIdxFile;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("GetIndexFileName() exception. Ex: {0}", ex.Message));
            }
        }


        // Creates the XML for the requested track
        private string BuildTrackXml(string trackType, XmlNamespaceManager nsmgr, IndexFileGenObjClass idxFileGen, XmlDocument xmlDoc, XmlNode trackNode, 
                                     string strVideoFormat, Hashtable fileMap)
        {
            // Has the generator write the index file for one media track, collects the properties
            // it reports, and formats the Track element; any failure is logged as fatal and
            // rethrown with the track type in the message.
            string strTrackXml = string.Empty;

            try
            { 
                string strTrackLabel = string.Empty;
                // TrackLabel is optional; when present it is escaped, and the Track element gets a
                // TrackLabel attribute.
                if (trackNode.Attributes["TrackLabel"] != null)
                {
                    strTrackLabel = SecurityElement.Escape(trackNode.Attributes["TrackLabel"].Value);
                }
                // Extract the MediaSegment
                XmlNode mediaSegment = trackNode.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
                // Both bounds must be integers; their difference is used for Duration and
                // TrackLength, e.g. MediaIn 100 and MediaOut 400 give 300.
                int MediaIn = Convert.ToInt32(mediaSegment.Attributes["MediaIn"].Value);
                int MediaOut = Convert.ToInt32(mediaSegment.Attributes["MediaOut"].Value);
                string FileName = mediaSegment.Attributes["FileName"].Value;
                string SrcFileName = Path.Combine(m_sourceBin, FileName);
                // Rejects media names that resolve outside the source directory before any index
                // file is written.
                EnsureInSourceBin(SrcFileName);
                // The index file is written beside the source media; RenameFiles later moves it
                // together with the media file.
                string IndexFileName = GetIndexFileName(SrcFileName);

                // These defaults go into the XML for any value the chosen generator call does not
                // set.
                int SampleRate = 0;
                int SampleSize = 0;
                string AudioFormat = string.Empty;      // Only need when processing audio track
                
                string AspectRatio = string.Empty;      // Only need when procesing Dvcpro25, Dvcpro50, Dvcproh-d, Mpeg, Mpeg Hi-Def, Avci, Avc and Dnxhd track
                string MpegParams = string.Empty;       // Only need when procesing Mpeg and Mpeg Hi-Def track
                string AvcParams = string.Empty;        // Only need when procesing Avc track
                string DnxHdParams = string.Empty;      // Only need when procesing Dnxhd track

                int nD10 = 0;                           // Only if we are processing PdrMpeg track and need when procesing Mpeg track

                if (trackType == "PdrAncillaryDataTrack")
                {
                    // For ancillary data the generator reports sample rate and size by scanning
                    // the media file.
                    idxFileGen.GenerateAncDataIndexFile(IndexFileName, SrcFileName, 
                        MediaIn, MediaOut, out SampleRate, out SampleSize);
                }
                else if (trackType == "PdrAudioTrack")
                {
                    // Audio sample size and rate come from the XML rather than from the generator,
                    // and the audio index call is not given the media file path.
                    SampleSize = Convert.ToInt32(mediaSegment.Attributes["SampleSize"].Value);   
                    SampleRate = Convert.ToInt32(mediaSegment.Attributes["SampleRate"].Value);
                    AudioFormat = mediaSegment.SelectSingleNode("ns:AudioSegment", nsmgr).Attributes["AudioFormat"].Value;
                    idxFileGen.GenerateAudioIndexFile(IndexFileName, strVideoFormat, AudioFormat, SampleSize, MediaIn, MediaOut);
                }
                else if (trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack")
                {
                    // The DV generator also reports nD10; a non-zero value later selects the DVCAM
                    // form of the segment.
                    idxFileGen.GenerateDvVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut,
                        out AspectRatio, out nD10, out SampleRate);
                }
                else if (trackType == "PdrMpegStdDefVideoTrack")
                {
                    // nD10 becomes 1 only when an MpegSegment exists and its MpegCompressionType
                    // is exactly "D10"; otherwise it stays 0.
                    XmlNode mpegSegment = mediaSegment.SelectSingleNode("ns:MpegSegment", nsmgr);
                    if (mpegSegment != null)
                    {
                        if (mpegSegment.Attributes["MpegCompressionType"] != null)
                        {
                            if (mpegSegment.Attributes["MpegCompressionType"].Value == "D10")
                            {
                                nD10 = 1;
                            }
                        }
                    }
                    idxFileGen.CreateMpegVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut, nD10,
                       out AspectRatio, out SampleRate, out SampleSize, out MpegParams);
                }
                else if (trackType == "PdrMpegHiDefVideoTrack")
                {
                    // Hi-def MPEG always passes 0 for the D10 flag.
                    idxFileGen.CreateMpegVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut, 0,
                       out AspectRatio, out SampleRate, out SampleSize, out MpegParams);
                }
                else if (trackType == "PdrAvciVideoTrack")
                {
                    idxFileGen.GenerateAvcIntraVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut,
                        out AspectRatio, out SampleRate, out SampleSize);
                }
                else if (trackType == "PdrAvcVideoTrack")
                {
                    idxFileGen.GenerateAvcVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut,
                        out AspectRatio, out SampleRate, out SampleSize, out AvcParams);
                }
                else if (trackType == "PdrDnxHdVideoTrack")
                {
                    idxFileGen.GenerateDnxHdVideoIndexFile(IndexFileName, SrcFileName, strVideoFormat, MediaIn, MediaOut,
                        out AspectRatio, out SampleRate, out SampleSize, out DnxHdParams);
                }
                else
                {
                    // FormTrackXmlDocument already filters track types, so this branch is reached
                    // only when this list and that one differ.
                    LogMessageAndThrowException(string.Format("Unknown track type '{0}' in XML.  Import failed.", trackType));
                }

                if (trackType == "PdrAncillaryDataTrack")
                {
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"FileTypeAncillaryData\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><AncillaryDataSegment /></MediaSegment>",
                         MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        // Ancillary tracks are always written as track number 1, whatever the
                        // source XML says.
                        strTrackXml = string.Format("<Track TrackType=\"PdrAncillaryDataTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAncillaryDataTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrAudioTrack")
                {
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"FileTypeAudio\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><AudioSegment AudioFormat=\"{7}\" /></MediaSegment>",
                         MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, AudioFormat);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    // Audio keeps the source TrackNumber, which must be present and an integer.
                    int nTrackNumber = Convert.ToInt32(trackNode.Attributes["TrackNumber"].Value);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAudioTrack\" TrackNumber=\"{0}\" TrackLength=\"{1}\">{2}</Track>", nTrackNumber, MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAudioTrack\" TrackNumber=\"{0}\" TrackLabel=\"{1}\" TrackLength=\"{2}\">{3}</Track>", nTrackNumber, strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack")
                {
                    string strTrackSegment;
                    if (nD10 != 0)
                    {
                        // When the DV generator sets nD10, the segment is written as DVCPRO25 with
                        // DVCAM compression and a fixed SampleSize of 25000000, while the Track
                        // element keeps the original track type.
                        strTrackSegment = string.Format("<MediaSegment FileType=\"FileTypeDvcpro25Video\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><DVCPRO25Segment AspectRatio=\"{7}\"><DVParameters DVCompressionType=\"DVCAM\" /></DVCPRO25Segment></MediaSegment>", 
                            MediaIn, MediaOut, FileName, IndexFileName, SampleRate, 25000000, strVideoFormat, AspectRatio);
                    }
                    else
                    {
                        string strTrackType = string.Empty;
                        string strSpecificTrackSegment = string.Empty;
                        // For DV tracks the written SampleSize is fixed per type (25000000,
                        // 50000000 or 100000000) rather than taken from the generator.
                        int nSampleSize = 0;

                        if (trackType == "PdrDvcpro25Track")
                        {
                            strTrackType = "FileTypeDvcpro25Video";
                            strSpecificTrackSegment = string.Format("<DVCPRO25Segment AspectRatio=\"{0}\" />", AspectRatio);
                            nSampleSize = 25000000;
                        }
                        else if (trackType == "PdrDvcpro50Track")
                        {
                            strTrackType = "FileTypeDvcpro50Video";
                            strSpecificTrackSegment = string.Format("<DVCPRO50Segment AspectRatio=\"{0}\" />", AspectRatio);
                            nSampleSize = 50000000;
                        }
                        else  // must be PdrDvcproHdTrack
                        {
                            strTrackType = "FileTypeDvcproHdVideo";
                            strSpecificTrackSegment = string.Format("<DVCPROHDSegment AspectRatio=\"{0}\" />", AspectRatio);
                            nSampleSize = 100000000;
                        }
                        
                        strTrackSegment = string.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                            strTrackType, MediaIn, MediaOut, FileName, IndexFileName, SampleRate, nSampleSize, strVideoFormat, strSpecificTrackSegment);
                    }
                    // DV segments are written without a NumExtensions attribute, as are the
                    // AVC-Intra, AVC and DNxHD segments below.
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"{0}\" TrackNumber=\"1\" TrackLength=\"{1}\">{2}</Track>", trackType, MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"{0}\" TrackNumber=\"1\" TrackLabel=\"{1}\" TrackLength=\"{2}\">{3}</Track>", trackType, strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrMpegStdDefVideoTrack")
                {
                    // MpegParams from the generator is inserted as raw XML inside the segment
                    // element.
                    string strSpecificTrackSegment = string.Format("<MpegSegment AspectRatio=\"{0}\">{1}</MpegSegment>", AspectRatio, MpegParams);
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"FileTypeMpegVideo\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\">{7}</MediaSegment>",
                        MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, strSpecificTrackSegment);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrMpegStdDefVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrMpegStdDefVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }

                }
                else if (trackType == "PdrMpegHiDefVideoTrack")
                {
                    string strSpecificTrackSegment = string.Format("<MpegHiDefSegment AspectRatio=\"{0}\">{1}</MpegHiDefSegment>", AspectRatio, MpegParams);
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"FileTypeMpegHiDefVideo\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\">{7}</MediaSegment>",
                        MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, strSpecificTrackSegment);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                     if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrMpegHiDefVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrMpegHiDefVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrAvciVideoTrack")
                {
                    string strTrackType = string.Empty;
                    string strSpecificTrackSegment = string.Empty;
                    strTrackType = "FileTypeAvciVideo";
                    // Class is SampleSize divided by 1000000 with integer division, e.g. 100000000
                    // gives 100 and 50000000 gives 50.
                    strSpecificTrackSegment = string.Format("<AvciSegment AspectRatio=\"{0}\"><AvciParameters Class=\"{1}\" /></AvciSegment>", AspectRatio, (SampleSize / 1000000));
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        strTrackType, MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, strSpecificTrackSegment);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvciVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvciVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrAvcVideoTrack")
                {
                    string strTrackType = string.Empty;
                    string strSpecificTrackSegment = string.Empty;
                    strTrackType = "FileTypeAvcVideo";
                    // AvcParams is inserted as raw XML, as DnxHdParams is below.
                    strSpecificTrackSegment = string.Format("<AvcSegment AspectRatio=\"{0}\">{1}</AvcSegment>",  AspectRatio, AvcParams);
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        strTrackType, MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, strSpecificTrackSegment);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvcVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvcVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
                else if (trackType == "PdrDnxHdVideoTrack")
                {
                    string strTrackType = string.Empty;
                    string strSpecificTrackSegment = string.Empty;
                    strTrackType = "FileTypeDnxHdVideo";
                    strSpecificTrackSegment = string.Format("<DnxHdSegment AspectRatio=\"{0}\">{1}</DnxHdSegment>",  AspectRatio, DnxHdParams);
                    string strTrackSegment = string.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        strTrackType, MediaIn, MediaOut, FileName, IndexFileName, SampleRate, SampleSize, strVideoFormat, strSpecificTrackSegment);
                    string strSegment = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", MediaOut - MediaIn, strTrackSegment);
                    if (strTrackLabel.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrDnxHdVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", MediaOut - MediaIn, strSegment);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrDnxHdVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", strTrackLabel, MediaOut - MediaIn, strSegment);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs as fatal and throws a new exception; the caller wraps it again with its own
                // prefix.
                LogMessageAndThrowException(string.Format("BuildTrackXml() for track {0} exception. Ex: {1}", trackType, e.Message));
            }

            return strTrackXml;
        }

        /// <summary>
        /// Returns the integer DropFrame attribute of a timecode track's TimecodeSegment; a missing
        /// segment or attribute, or non-numeric text, throws a wrapped exception.
        /// </summary>
        private int GetTcTrackInfo(XmlNode trackNode, XmlNamespaceManager nsmgr)
        {
            int dropFrame = 0;

            // Extract the MediaSegment
            try
            { 
                XmlNode timeCodeSegment = trackNode.SelectSingleNode("ns:Segment/ns:MediaSegment/ns:TimecodeSegment", nsmgr);
                dropFrame = Convert.ToInt32(timeCodeSegment.Attributes["DropFrame"].Value);
            }
            catch (Exception tce)
            {
                throw new Exception(string.Format("GetTcTrackInfo() exception. Ex: {0}", tce.Message));
            }

            return dropFrame;
        }

        /// <summary>
        /// Timecode tracks contribute no XML and only set nDropFrame; the listed media types are
        /// built by BuildTrackXml; any other type fails the whole import. Non-timecode tracks leave
        /// nDropFrame at 0.
        /// </summary>
        private string FormTrackXmlDocument(IndexFileGenObjClass idxFileGen, XmlDocument xmlDoc, XmlNamespaceManager nsmgr, XmlNode trackNode, 
            string strVideoFormat, out int nDropFrame, Hashtable fileMap)
        {
            string strTrackXml = string.Empty;
            nDropFrame = 0;

            try
            {
                // Determine the track type (PdrTimeCodeTrack, PdrAncillaryDataTrack, PdrAudioTrack, PdrDvcpro25Track, 
                // PdrDvcpro50Track, PdrDvcproHdTrack, PdrMpegStdDefVideoTrack, PdrMpegHiDefVideoTrack, PdrDnxHdVideoTrack, PdrAvciVideoTrack, PdrAvcVideoTrack)
                string trackType = trackNode.Attributes["TrackType"].Value;

                // Create the Track element

                if (trackType == "PdrTimeCodeTrack")
                {
                    // Extract DropFrame attribute
                    nDropFrame = GetTcTrackInfo(trackNode, nsmgr);
                }
                else if (trackType == "PdrAncillaryDataTrack" || trackType == "PdrAudioTrack" || 
                    trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack" ||
                    trackType == "PdrMpegStdDefVideoTrack" || trackType == "PdrMpegHiDefVideoTrack" ||
                    trackType == "PdrDnxHdVideoTrack" || trackType == "PdrAvciVideoTrack" || trackType == "PdrAvcVideoTrack")
                {
                    strTrackXml = BuildTrackXml(trackType, nsmgr, idxFileGen, xmlDoc, trackNode, strVideoFormat, fileMap);
                }
                else
                {
                    LogMessageAndThrowException(string.Format("Unsupported track type '{0}' in XML file.", trackType));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("FormTrackXmlDocument() Exception. Ex: {0}", ex.Message));
            }

            return strTrackXml;
        }

        /// <summary>
        /// Maps each non-empty media FileName to its destination path and checks it resolves inside
        /// the source directory. A FileName repeated across tracks makes Hashtable.Add throw, which
        /// fails the import before any index file is written.
        /// </summary>
        private void BuildFileMap(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, string destFilePath, Hashtable fileMap)                           
        {
            try
            {
                // Extract the Movie element
                XmlNode movieElem = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
                // Extract the Track
                XmlNodeList tracks = movieElem.SelectNodes("ns:Track", nsmgr);
                if (tracks.Count != 0)
                {
                    foreach (XmlNode track in tracks)
                    {
                        // Extract the MediaSegment
                        XmlNode mediaSegment = track.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
                        string FileName = string.Empty;
                        // Tracks with no FileName attribute or an empty one, such as timecode
                        // tracks, are left out of the map.
                        if (mediaSegment.Attributes["FileName"] != null)
                        {
                            FileName = mediaSegment.Attributes["FileName"].Value;
                            if (FileName.Length != 0)
                            {
                                // Slashes are normalised and only the last component is kept, e.g.
                                // "sub/clip.mxf" maps to destFilePath joined with "clip.mxf".
                                string strNewFileName = FileName.Replace('/', '\\');
                                strNewFileName = strNewFileName.Substring(strNewFileName.LastIndexOf('\\') + 1);
                                string newFileName = Path.Combine(destFilePath, strNewFileName);

                                EnsureInSourceBin(Path.Combine(m_sourceBin, FileName));
                                fileMap.Add(FileName, newFileName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessageAndThrowException(string.Format("BuildFileMap() exception: Ex: {0}", e.Message));
            }
        }

        /// <summary>
        /// Moves each media file and its index file from the source directory into the .cmf
        /// directory, using the same base-name rule as BuildFileMap, and stops at the first
        /// failure.
        /// </summary>
        private void RenameFiles(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, string destFilePath)      
        {      
            try
            {
                // Extract the Movie element
                XmlNode movieElem = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
                // Extract the Track
                XmlNodeList tracks = movieElem.SelectNodes("ns:Track", nsmgr);
                if (tracks.Count != 0)
                {
                    foreach (XmlNode track in tracks)
                    {
                        // Extract the MediaSegment
                        XmlNode mediaSegment = track.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
                        string FileName = string.Empty;
                        if (mediaSegment.Attributes["FileName"] != null)
                        {
                            FileName = mediaSegment.Attributes["FileName"].Value;
                            if (FileName.Length != 0)
                            {
                                //need to change file name with removing the source directory info and add the destination directory info
                                string strNewFileName = FileName.Replace('/', '\\');
                                strNewFileName = strNewFileName.Substring(strNewFileName.LastIndexOf('\\') + 1);

                                // The source path is the source directory joined with the base
                                // name only, e.g. FileName "clip.mxf" moves "srcbin\clip.mxf" to
                                // "destFilePath\clip.mxf".
                                string origFileName = Path.Combine(m_sourceBin, strNewFileName);
                                string newFileName = Path.Combine(destFilePath, strNewFileName);

                                try
                                {
                                    File.Move(origFileName, newFileName);
                                    // The media is moved before its index; if the index move
                                    // fails, the media is already at the destination and is moved
                                    // back through fileMap by DoImportFile's rollback.
                                    File.Move(GetIndexFileName(origFileName), GetIndexFileName(newFileName));
                                    LogMessage(EntryPtMsgType.Information, string.Format("File {0} is renamed to {1}", origFileName, newFileName));
                                }
                                catch (Exception e)
                                {                               
                                    // The failure is logged as fatal twice: once here and again by
                                    // the outer catch with its own prefix.
                                    LogMessageAndThrowException(string.Format("Failed to move file from {0} to {1}. Ex: {2}", origFileName, newFileName, e.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessageAndThrowException(string.Format("RenameFiles() exception: Ex: {0}", e.Message));
            }
        }

        /// <summary>
        /// Both paths are made absolute, which collapses ".." parts, and the base gets a trailing
        /// separator so "C:\src" does not accept "C:\src2\a.mxf". Example: "C:\src\..\other\a.mxf"
        /// becomes "C:\other\a.mxf" and throws. The comparison ignores case; a rooted FileName
        /// replaces the source directory in Path.Combine and is checked the same way.
        /// </summary>
        private void EnsureInSourceBin(string filePath)
        {
            string baseDir = Path.GetFullPath(m_sourceBin).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format("Media file '{0}' is outside the source directory.", filePath));
            }
        }

        /// <summary>
        /// Asks the licence handler for the named feature; a result of 0 counts as unlicensed and
        /// any other value as licensed.
        /// </summary>
        private bool IsLicensed()
        {
            const string NAMEMOVIEIMPORT = "K2-XmlImportService";
			ILicenseHandler licenseHandler = new LicenseHandlerClass();
			uint lic = licenseHandler.LcFindLicense(NAMEMOVIEIMPORT, 0);
            if (lic == 0)
            {
              //No license found
              return false;
            }
            return true;
        }

        private void GetLastCreatedFileInfo()
        {
            string[] fileNames = Directory.GetFiles(m_sourceBin);
            // An empty directory sets the time to now, so any XML arriving later is newer; a
            // directory holding only non-XML files leaves it at DateTime.MinValue, so every XML
            // found on the first pass counts as new.
            if (fileNames.Length == 0)
            {
                m_lastCreateTime = DateTime.Now;
                return;
            }

            foreach (string fileName in fileNames)
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Extension != ".xml")
                {
                    continue;
                }
                
                // A newer time replaces the recorded file and clears the tie list; an equal time
                // adds the file to the list. Example: files at 09:00, 09:05 and 09:05 leave the
                // time 09:05, the first 09:05 file recorded, and the second in m_doneFiles.
                if (fi.CreationTime > m_lastCreateTime)
                {
                    m_lastCreateTime = fi.CreationTime;
                    m_lastCreateFile = fileName;
                    if (m_doneFiles.Count != 0)
                    {
                        m_doneFiles.RemoveRange(0, m_doneFiles.Count);
                    }
                }
                else if (fi.CreationTime == m_lastCreateTime)
                {
                    m_doneFiles.Add(fileName);
                }
            }
        }

        public void SetAppServerLog(IAppServer appServer)
        {
            // A null result is only logged; logging then uses the event log.
            this.m_logger = appServer.CreateLog("MovieHotBin");
            if (m_logger == null)
            {
                LogMessage(EntryPtMsgType.Error, "CreateLog for MovieHotBin failed. returned null");
            }
        }

        public void SetTransferQueue(IXfrQueue iXferQueue)
        {
            // Null is accepted; the poll loop waits for a non-null queue before importing.
            this.m_iXfrQueue = iXferQueue;
        }

        public void SetMediaManager(IAppServer appServer)
        {
            // A null result is fatal to startup, since every import depends on the media manager.
            this.m_iMediaMgr = appServer.CreateMediaMgr("MovieHotBin");
            if (m_iMediaMgr == null)
            {
                LogMessageAndThrowException("CreateMediaMgr for MovieHotBin failed. returned null");
            }

            // Prepare for import by creating destination bin if the required one doesn't already exist.
            try
            {
                string namePath = m_destBin.Replace('\\', '/');
                int index = namePath.IndexOf('/');
                // Example: m_destBin "default\news" gives namePath "default/news", index 7, the
                // existence check on "edl/cmf//local/default/news", and CreateBin("default",
                // "news").
                string strDestBin = string.Format("edl/cmf//local/{0}", namePath);
                if (!m_iMediaMgr.BinExists(strDestBin))
                {
                    // A name without any separator makes Substring throw, and the catch turns that
                    // into a startup failure.
                    m_iMediaMgr.CreateBin(namePath.Substring(0, index), namePath.Substring(index + 1));
                    LogMessage(EntryPtMsgType.Information, string.Format("Destination bin {0} has been created", m_destBin));
                }
                else
                {
                    LogMessage(EntryPtMsgType.Information, string.Format("Destination bin {0} already exists. Won't create new bin", m_destBin));
                }
            }
            catch (Exception exc)
            {
                LogMessageAndThrowException(string.Format("Preparing destination bins failed. Exception: {0}", exc.Message));
            }
        }

        /// <summary>
        /// Always throws after logging; callers inside their own try blocks catch it and usually
        /// rethrow it wrapped.
        /// </summary>
        private void LogMessageAndThrowException(string errMsg)
        {
            if (m_logger != null)
            {
                // Logged as fatal with code 0 when a logger exists; otherwise written to the event
                // log as an error.
                m_logger.LogMsg(EntryPtMsgType.Fatal, 0, errMsg);
            }
            else
            {
                EventLog.WriteEntry("MovieHotBin", errMsg, EventLogEntryType.Error);
            }
            throw new Exception(errMsg);
        }

        private void LogMessage(EntryPtMsgType msgType, string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(msgType, 0, errMsg);
            }
            else
            {
                // In the event-log fallback only Error and Warning keep their level; every other
                // type, including Exception, is written as information.
                if (msgType == EntryPtMsgType.Error)
                {
                    EventLog.WriteEntry("MovieHotBin", errMsg, EventLogEntryType.Error);
                }
                else if (msgType == EntryPtMsgType.Warning)
                {
                    EventLog.WriteEntry("MovieHotBin", errMsg, EventLogEntryType.Warning);
                }
                else
                {
                    EventLog.WriteEntry("MovieHotBin", errMsg, EventLogEntryType.Information);
                }
            }
        }
    }
}
