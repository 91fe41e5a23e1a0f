/*
 * Runs the main window of a document snapshot tool. The constructor reads registry values and a
 * binary-serialized settings file, fills the window's controls from those settings, picks or
 * creates the primary archive among the destination folders, and starts worker threads for the job
 * queue, messages, expiry checks and folder searching. Settings is the shared state that all of
 * this reads, and JobQueue takes copy, maintenance and auto-add jobs both from the constructor and
 * from the search thread. The search thread reads the checked document types and the monitored
 * folders, pulls out the extensions, and queues the files it finds. A recursive matcher tests '*'
 * and '?' patterns against text.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Web;
using System.Diagnostics;
using System.Reflection;
using AxSHDocVw;
using Microsoft.Win32;


namespace ZalveNor
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Every field is given a known value first, so that an early return (a declined prompt or
		/// the startup catch) still leaves the form in a defined state. searchSleepSeconds is in
		/// seconds, as the Sleep call in the search loop multiplies it by 1000.
		/// </summary>
		public MainForm(bool startMinimized)
		{
			intervalValue=0;
			intervalSeconds=3600;
			Archive=null;
			noDestinations=false;
			Settings=null;
			archiveOverLimit=false;
			trayNotified=false;
			Initialized=false;
			closing=false;
			versionString="2.0.0";
			expiryCheckInterval=600;
			searchSleepSeconds=90;
			dailyCheckInterval=86400;
			overflowRecheckInterval=7200;
			selectedEntry=null;
			suspendUpdates=false;
			queueThread=null;
			StatusThread=null;
			FtpAbortRequested=false;
			IsPremium=false;
			backupThread=null;
			searchThread=null;
			MessageThread=null;
			ExpiryCheckThread=null;
			queuedFiles=null;
			filesToAutoAdd=null;
			foundFiles=null;
			MessageQueue=null;
			JobQueue=null;
			tickCount=0;
			StatusMessage="";
			stopRequested=false;
			settingsDirty=false;
			OverviewLoaded=false;
			FtpBusy=false;
			FtpUploadPending=false;
			firstRun=true;
			exiting=false;

			// Required for Windows Form Designer support
			LogDebug("Entered Form1()");
			InitializeComponent();
			LogDebug("After InitializeComponent()");
			SetStyle( ControlStyles.DoubleBuffer, true );
			System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls=false;
			ActivationStatusTextBox.Visible=false;

			try{
				// Debug and Stress are cast straight to int, so they must be stored as DWORD
				// values. A value of another type throws, and the exception lands in the startup
				// catch at the end.
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				if(regKey!=null){

					debugMode=(((int)regKey.GetValue("Debug", 0))==0 ?false:true);

					bool stressTest = (((int)regKey.GetValue("Stress", 0))==0 ?false:true);	// used for testing
					// Stress mode shortens every periodic interval to 60 seconds, and the search
					// sleep to 10 seconds.
					if(stressTest){
						expiryCheckInterval=60;
						searchSleepSeconds=10;
						dailyCheckInterval=60;
						overflowRecheckInterval=60;
					}

					regKey.Close();


				}

				// The countdowns are seeded only after the registry read, so that stress-mode
				// intervals take effect from the first tick.
				ExpiryCheckCountdown=expiryCheckInterval;
				FtpUpdateCountdown=dailyCheckInterval;
				OverflowRecheckCountdown=overflowRecheckInterval;
			
				if(debugMode){
					// File.Create truncates any earlier file, so each debug session starts empty.
					// LogDebug then appends to it.
					FileStream debugFile = File.Create("c:\\dsdebug.txt");
					debugFile.Close();
				}
				LogDebug("Form1() - Minimized: "+startMinimized);
				
				ListSorter=new ListViewColumnSorter();
				DocumentListView.ListViewItemSorter=ListSorter;


				fileEntries=new ArrayList();


				IntervalUnitComboBox.Items.Add("seconds");
				IntervalUnitComboBox.Items.Add("minutes");
				IntervalUnitComboBox.Items.Add("hours");

				intervalSeconds=300;

				// The position of each entry is the combo index that the switch on
				// DS_iSnapshotLimit below maps stored counts to, so the order must stay in step
				// with that switch.
				SnapshotLimitComboBox.Items.Add("No limit");
				SnapshotLimitComboBox.Items.Add("Single most recent");
				SnapshotLimitComboBox.Items.Add("2 most recent");
				SnapshotLimitComboBox.Items.Add("3 most recent");
				SnapshotLimitComboBox.Items.Add("4 most recent");
				SnapshotLimitComboBox.Items.Add("5 most recent");
				SnapshotLimitComboBox.Items.Add("10 most recent");
				SnapshotLimitComboBox.Items.Add("20 most recent");
				SnapshotLimitComboBox.Items.Add("50 most recent");
				SnapshotLimitComboBox.Items.Add("100 most recent");
				SnapshotLimitComboBox.Items.Add("200 most recent");

				// The index matches the DS_iFtpAutoPref values handled in AdvanceFtpTime: 0 is
				// never, 1 adds 1 hour, and so on up to 8, which adds 72 hours.
				AutoPrefComboBox.Items.Add("Never");
				AutoPrefComboBox.Items.Add("Every hr (max)");
				AutoPrefComboBox.Items.Add("Every 3 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 6 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 12 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 24 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 36 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 48 hrs (max)");
				AutoPrefComboBox.Items.Add("Every 72 hrs (max)");

				// Index 0 is midnight, so each entry's position equals its hour on the 24-hour
				// clock.
				AutoHourComboBox.Items.Add("12 am");
				AutoHourComboBox.Items.Add("1 am");
				AutoHourComboBox.Items.Add("2 am");
				AutoHourComboBox.Items.Add("3 am");
				AutoHourComboBox.Items.Add("4 am");
				AutoHourComboBox.Items.Add("5 am");
				AutoHourComboBox.Items.Add("6 am");
				AutoHourComboBox.Items.Add("7 am");
				AutoHourComboBox.Items.Add("8 am");
				AutoHourComboBox.Items.Add("9 am");
				AutoHourComboBox.Items.Add("10 am");
				AutoHourComboBox.Items.Add("11 am");
				AutoHourComboBox.Items.Add("12 pm");
				AutoHourComboBox.Items.Add("1 pm");
				AutoHourComboBox.Items.Add("2 pm");
				AutoHourComboBox.Items.Add("3 pm");
				AutoHourComboBox.Items.Add("4 pm");
				AutoHourComboBox.Items.Add("5 pm");
				AutoHourComboBox.Items.Add("6 pm");
				AutoHourComboBox.Items.Add("7 pm");
				AutoHourComboBox.Items.Add("8 pm");
				AutoHourComboBox.Items.Add("9 pm");
				AutoHourComboBox.Items.Add("10 pm");
				AutoHourComboBox.Items.Add("11 pm");

				viewMenuItem = new MenuItem();
				viewMenuItem.Text="view";
				viewMenuItem.Click+=new EventHandler(OnViewMenuClicked);
		
				removeMenuItem = new MenuItem();
				removeMenuItem.Text="remove";
				removeMenuItem.Click+=new EventHandler(OnRemoveMenuClicked);
		
				extractMenuItem = new MenuItem();
				extractMenuItem.Text="extract";
				extractMenuItem.Click+=new EventHandler(OnExtractMenuClicked);

				toggleActiveMenuItem = new MenuItem();
				toggleActiveMenuItem.Text="toggle active";
				toggleActiveMenuItem.Click+=new EventHandler(OnDeactivateMenuClicked);
		
				markColorMenuItem = new MenuItem();
				markColorMenuItem.Text="mark with color";
				markColorMenuItem.Click+=new EventHandler(OnMarkColorMenuClicked);

				selectAllMenuItem=new MenuItem();
				selectAllMenuItem.Text="select all entries";
				selectAllMenuItem.Click+=new EventHandler(OnSelectAllClicked);
	
				addSingleMenuItem = new MenuItem();
				addSingleMenuItem.Text="add single document";
				addSingleMenuItem.Click+=new EventHandler(OnAddSingleMenuClicked);
		
				addGroupMenuItem = new MenuItem();
				addGroupMenuItem.Text="add group of documents";
				addGroupMenuItem.Click+=new EventHandler(OnAddGroupMenuClicked);

				
				documentContextMenu.MenuItems.Add(viewMenuItem);
				documentContextMenu.MenuItems.Add(removeMenuItem);
				documentContextMenu.MenuItems.Add(extractMenuItem);
				documentContextMenu.MenuItems.Add(toggleActiveMenuItem);
				documentContextMenu.MenuItems.Add(markColorMenuItem);
				documentContextMenu.MenuItems.Add(selectAllMenuItem);
				// A MenuItem whose text is "-" is drawn as a separator line between the per-entry
				// actions and the two add actions.
				documentContextMenu.MenuItems.Add(new MenuItem("-"));
				documentContextMenu.MenuItems.Add(addSingleMenuItem);
				documentContextMenu.MenuItems.Add(addGroupMenuItem);			

				readBuffer = new byte[]{};
				writeBuffer=new byte[]{};

		
				// ProgramFolder is the directory that holds the running assembly's first module.
				ProgramFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

				filesToAutoAdd=new ArrayList();
				foundFiles=new ArrayList();

				
				// Both queues and their consumer threads start before any settings or archive
				// work, because the archive recovery below enqueues copy and maintenance jobs.
				JobQueue=new WorkQueue();
				MessageQueue=new WorkQueue();

				queueThread = new Thread(new ThreadStart(ProcessQueue));
				queueThread.Start();

				MessageThread = new Thread (new ThreadStart(ProcessMessages));
				MessageThread.Start ();

				string workingDir = null;
				// WorkingDir is left by the previous run. When it is absent, the program folder is
				// searched for settings instead.
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				if(regKey!=null){
					workingDir=(String)regKey.GetValue("WorkingDir");
					regKey.Close();
				}
				if(workingDir==null){
					// it's un-initialized at this point, so use launch directory
					workingDir=ProgramFolder;
				}
				LogDebug("Last working dir: " + workingDir);


				Stream settingsStream = null;
				IFormatter formatter = new BinaryFormatter();

				// show the splash screen
				splash = new SplashForm();
			
				// The file is deserialized with BinaryFormatter and cast to DS_DSSettings20. A
				// corrupt file or a type mismatch throws into the inner catch, which offers fresh
				// defaults or an exit.
				if(File.Exists(workingDir + "\\dsdata2.bin")){
					// it's a newer version, attempt to load the settings
					try{
						LogDebug("Ready to read dsdata2.bin");
						settingsStream = new FileStream(workingDir + "\\dsdata2.bin", FileMode.Open, FileAccess.Read, FileShare.Read);
						Settings = (DS_DSSettings20)formatter.Deserialize(settingsStream);
						LogDebug("Finished deserializing dsdata2.bin");
						
						MaxLogEntriesTextBox.Text="" + Settings.DS_iMaxLogEntries;
						logRecentFirstCheckBox.Checked=Settings.DS_bLogMostRecentFirst;
						RefreshLogList(); // updates combo box if they dont match
						
						// The splash appears only when this is not a tray start that is minimized.
						// ShowDialog blocks the constructor until the splash closes itself.
						if(!Settings.DS_bSysTray || !startMinimized){
							LogDebug("Showing splash");
							splash.StartAutoClose();
							// causes the splash to dismiss with new windows
							splash.ShowDialog();
						}
						AddLogEntry("ZalveNor application started");
						AddLogEntry("Settings read successfully");
						LogDebug("Read dsdata2.bin");
					}
					catch(Exception readError){
						// Settings is reset so that nothing half-read survives. Only a Yes answer
						// carries on with new default settings.
						LogDebug("Exception reading dsdata2.bin: " + readError.Message);
						Settings = null;
						DialogResult answer = MessageBox.Show(null, "There was a problem reading your ZalveNor settings.  New settings must be created\nfor DocSield to continue.  This does not affect the integrity of your archive, but you\nmust re-add your archive destination(s) and reconfigure other options.\n\nDo you wish to create new settings?",
							"Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
						if(!answer.Equals(DialogResult.Yes)){
							ExitWithoutConfirm=true;
							// A window not yet shown cannot close: it closes, and the program ends, once it is up.
							Load+=delegate{ Close(); };
							return;
						}
						Settings = new DS_DSSettings20();
						MaxLogEntriesTextBox.Text="" + Settings.DS_iMaxLogEntries;
						logRecentFirstCheckBox.Checked=Settings.DS_bLogMostRecentFirst;
						RefreshLogList(); // updates combo box if they dont match
						AddLogEntry("ZalveNor application started");
						AddLogEntry("Error reading existing settings.  New settings created");
					}
					finally{

						// Guarantee that CloseStream is the last method called to avoid a FileStream I/O error.				
						if (settingsStream != null){
							settingsStream.Close();					
						}
					}

				}
				else{
					// it's a totally new installation, create new settings
					Settings=null;
					
					// check for an older version
					if(File.Exists(workingDir + "\\dsdata.bin")){
						// The older settings file is never read. Its presence only adds a prompt
						// before defaults are created, and a No answer ends the program.
						DialogResult answer = MessageBox.Show(null, "ZalveNor has detected that you were running a previous version of ZalveNor.\nNew settings must be created for ZalveNor to continue.  This does not affect\nthe integrity of your existing archive, but you must re-add your archive destination(s)\nand reconfigure other options.\n\nDo you wish to create new settings?",
							"Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
						if(!answer.Equals(DialogResult.Yes)){
							ExitWithoutConfirm=true;
							// A window not yet shown cannot close: it closes, and the program ends, once it is up.
							Load+=delegate{ Close(); };
							return;
						}
					}
					// A fresh DS_DSSettings20 supplies defaults for every value that the code
					// below reads back into the controls.
					Settings = new DS_DSSettings20();
					MaxLogEntriesTextBox.Text="" + Settings.DS_iMaxLogEntries;
					logRecentFirstCheckBox.Checked=Settings.DS_bLogMostRecentFirst;
					RefreshLogList(); // updates combo box if they dont match
					LogDebug("Log populated");
					AddLogEntry("ZalveNor application started");
					AddLogEntry("No previous settings found.  New settings created successfully.");
				}

				LogDebug("Working Directory: " + ProgramFolder);

				CheckImage = new Bitmap(imageList.Images[0]);

				// WorkingDir is rewritten as ProgramFolder on every start, and the key is created
				// if it is missing. The next start therefore looks for dsdata2.bin next to the
				// program.
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				if(regKey==null){
					LogDebug("ZalveNor registry key not found");
					regKey=Registry.LocalMachine.CreateSubKey("SOFTWARE\\DraviNo\\ZalveNor");
				}
				if(regKey!=null){
					regKey.SetValue("WorkingDir", ProgramFolder);
					regKey.Close();
				}


				// create the color selection dialog
				LogDebug("Creating Colors dialog");
				colorsDialog = new ColorForm(this);
				colorsDialog.Visible=false;

				LogDebug("Building list of destinations");
				// load history from last time
				foreach(Object entry in Settings.DS_destinationList){
					String destination=(String)entry;
					DestinationListBox.Items.Add(destination);
				}

				LogDebug("Setting misc settings");
				
				// do the rest of the settings
				MainTabs.TabPages[0].BackColor=Color.FromArgb(Settings.l1010111011);
				MainTabs.TabPages[1].BackColor=Color.FromArgb(Settings.l1010111011);
				MainTabs.TabPages[2].BackColor=Color.FromArgb(Settings.l1010111011);
				MainTabs.TabPages[3].BackColor=Color.FromArgb(Settings.l1010111011);
				DocumentButtonPanel.BackColor=Color.FromArgb(Settings.l1010111011);
				
				ApplyBackColor(Color.FromArgb(Settings.l1010111101));
				ApplyForeColor(Color.FromArgb(Settings.l1010111111));
				
				IntervalTextBox.Text=Settings.DS_sInterval;
				IntervalUnitComboBox.SelectedIndex=Settings.DS_iIntervalIndex;
				ShieldCheckBox.Checked=Settings.DS_bEnabled;
				sysTrayCheckBox.Checked=Settings.DS_bSysTray;
				NumDaysTextBox.Text=Settings.DS_sNumDays;
				logShowDetailCheckBox.Checked=Settings.DS_bLogShowDetail;
				DocumentListView.GridLines=Settings.DS_bShowGrid;
				showGridCheckBox.Checked=Settings.DS_bShowGrid;
				notifyOverflowCheckBox.Checked=Settings.DS_bNotifyOverflow;
				notifyEmailCheckBox.Checked=Settings.DS_bNotifyEmail;
				EmailTextBox.Text=Settings.DS_sEmail;
				SmtpServerTextBox.Text=Settings.DS_sSMTPServer;
				

				// have to do this about owner draw for some reason since the VS.NET design is not applying it
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				if(regKey!=null){
					DocumentListView.OwnerDraw=(((int)regKey.GetValue("Ownerdraw", 0))==0 ?false:true);
					regKey.Close();
				}
				LogDebug("Owner draw is " + DocumentListView.OwnerDraw);

				LogDebug("Configuring FTP");
				LoadFtpSettings();

				// Maps a stored snapshot count to its combo index. For example, 10 becomes index 6
				// ("10 most recent"). Any count that is not listed, such as 7, shows index 0, "No
				// limit".
				switch(Settings.DS_iSnapshotLimit){
					case 0:
						SnapshotLimitComboBox.SelectedIndex=0;
						break;
					case 1:
						SnapshotLimitComboBox.SelectedIndex=1;
						break;
					case 2:
						SnapshotLimitComboBox.SelectedIndex=2;
						break;
					case 3:
						SnapshotLimitComboBox.SelectedIndex=3;
						break;
					case 4:
						SnapshotLimitComboBox.SelectedIndex=4;
						break;
					case 5:
						SnapshotLimitComboBox.SelectedIndex=5;
						break;
					case 10:
						SnapshotLimitComboBox.SelectedIndex=6;
						break;
					case 20:
						SnapshotLimitComboBox.SelectedIndex=7;
						break;
					case 50:
						SnapshotLimitComboBox.SelectedIndex=8;
						break;
					case 100:
						SnapshotLimitComboBox.SelectedIndex=9;
						break;
					case 200:
						SnapshotLimitComboBox.SelectedIndex=10;
						break;
					default:
						SnapshotLimitComboBox.SelectedIndex=0;
						break;
				}
				// DS_bDocumentTypeChecked is read by the same position as DS_documentTypeList, so
				// it must be at least as long, or the indexing throws.
				int typeIndex=0;
				foreach(Object entry in Settings.DS_documentTypeList){
					String typeName=(String)entry;
					DocumentTypeCheckList.Items.Add(typeName);
					DocumentTypeCheckList.SetItemChecked(typeIndex, Settings.DS_bDocumentTypeChecked[typeIndex]);
					typeIndex++;
				}

				foreach(Object entry in Settings.DS_autoFoldersList){
					String folder=(String)entry;
					MonitoredFolderListBox.Items.Add(folder);
				}

				foreach(Object entry in Settings.DS_autoExcludeFoldersList){
					String excludedFolder=(String)entry;
					ExcludedFolderListBox.Items.Add(excludedFolder);
				}

				autoSubfoldersCheckBox.Checked=Settings.DS_bAutoAddSubfolders;


				foreach(Object entry in Settings.FtpPaths){
					String wildcard=(String)entry;
					WildcardListBox.Items.Add(wildcard);
				}

				// A DS_iOverflowActionIndex outside 0 to 2 leaves every overflow radio as the
				// designer set it. The same holds for the auto-start type below.
				if (Settings.DS_iOverflowActionIndex == 0){
					overflowFirstRadio.Checked=true;
				}
				else if (Settings.DS_iOverflowActionIndex == 1){
					overflowSecondRadio.Checked=true;
				}
				else if (Settings.DS_iOverflowActionIndex == 2){
					overflowThirdRadio.Checked=true;
				}


				if(Settings.DS_iAutoStartType==0){
					autoStartFirstRadio.Checked=true;
				}else if(Settings.DS_iAutoStartType==1){
					autoStartSecondRadio.Checked=true;
				}else if(Settings.DS_iAutoStartType==2){
					autoStartThirdRadio.Checked=true;
				}

				DiskLimitTextBox.Text=Settings.DS_sDiskLimitSpace;

				DocumentListView.Columns[0].Width=Settings.DS_iColWidth0;
				DocumentListView.Columns[1].Width=Settings.DS_iColWidth1;
				DocumentListView.Columns[2].Width=Settings.DS_iColWidth2;
				DocumentListView.Columns[3].Width=Settings.DS_iColWidth3;
				DocumentListView.Columns[4].Width=Settings.DS_iColWidth4;
				DocumentListView.Columns[5].Width=Settings.DS_iColWidth5;
				DocumentListView.Columns[6].Width=Settings.DS_iColWidth6;
				DocumentListView.Columns[7].Width=Settings.DS_iColWidth7;


				headerPanel.Width=Width-25;

				// ScheduledTime starts at the current hour with minutes cut off. For example, at
				// 14:37 with preference 2 it becomes 14:00 plus 3 hours, which is 17:00.
				if (Settings.DS_iFtpAutoPref>0){
					ScheduledTime = DateTime.Today.AddHours(DateTime.Now.Hour);

					// Preferences above 3 (every 12 hours or longer) are pinned to DS_iFtpAutoHour
					// today. That value must lie between 0 and 23, or the DateTime constructor
					// throws.
					if(Settings.DS_iFtpAutoPref>3){	// by the hour
						ScheduledTime = new DateTime(ScheduledTime.Year, ScheduledTime.Month, ScheduledTime.Day, Settings.DS_iFtpAutoHour, 0, 0);
					}else{
						AdvanceFtpTime();
					}
				}else{
					// With the preference at 0 ("Never"), a fixed date is stored instead of a
					// computed time.
					ScheduledTime = new DateTime(99, 1, 1);
				}

				
				
				// both at once: OnFormResize saves Width and Height at every resize
				this.Size=new Size(Settings.DS_iWindowWidth, Settings.DS_iWindowHeight);



				folderBrowser = new FolderBrowserDialog();
				// The two handlers are attached only after the log controls have been filled from
				// Settings, so setting their values during load does not fire them.
				MaxLogEntriesTextBox.TextChanged+=new System.EventHandler(OnMaxLogEntriesChanged);
				
				logRecentFirstCheckBox.CheckedChanged+=new System.EventHandler(OnLogOrderChanged);

				
				// Files queued for deletion by an earlier run are removed here. Setting their
				// attributes to Normal first lets read-only files be deleted. The list is cleared
				// and then persisted by SaveSettings further down.
				foreach(Object entry in Settings.DS_filesToDeleteList){
					String filePath=(String)entry;
					if(File.Exists(filePath)){
						File.SetAttributes(filePath, FileAttributes.Normal);
						File.Delete(filePath);
					}
				
				}
				Settings.DS_filesToDeleteList.Clear();

				// oldPrimaryIndex stays 0 when the stored primary index is out of range. In that
				// case the first destination's path is named in the copy job below.
				bool primaryMissing = false;
				int oldPrimaryIndex = 0;

				if (DestinationListBox.Items.Count == 0){
					noDestinations = true;
				}else{
					bool primaryFound = false;
					// Step one tries the configured primary destination, which counts only when
					// its archive file exists and reports isLoaded.
					if(Settings.DS_iPrimaryDestIndex>=0 && Settings.DS_iPrimaryDestIndex<DestinationListBox.Items.Count){
						String destination = (String)DestinationListBox.Items[Settings.DS_iPrimaryDestIndex];


						if(File.Exists(destination + "\\docshld2.dsv")){
							LogDebug("Ready to read archive");
							Archive = new ArchiveStore.SnapshotArchive(destination + "\\docshld2.dsv", fileEntries, this);

							LogDebug("Archive read");
							if(Archive.isLoaded){
								AddLogEntry("Primary archive found at destination '" + destination + "'");
								primaryFound=true;
							}
						}
						if(!primaryFound){
							System.Windows.Forms.MessageBox.Show("Your primary archive is missing or corrupt.  Never delete or\nmodify ZalveNor archives.  These archives reside in your destination\nfolders and are named 'docshld2.dsv'\n\nPress OK to attempt to use an archive from another destination or to create a new one",
								"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							primaryMissing=true;
							oldPrimaryIndex=Settings.DS_iPrimaryDestIndex;	// save this index to use as a source if we find some other archive
						}
					}
					// Step two scans the destinations in order. The first one whose archive loads
					// becomes the primary, and the index is saved into Settings.
					if(!primaryFound){
						for(int i=0; i<DestinationListBox.Items.Count; i++){
							String destination = (String)DestinationListBox.Items[i];
							if(File.Exists(destination + "\\docshld2.dsv")){
								Archive = new ArchiveStore.SnapshotArchive( ((String)DestinationListBox.Items[i]) + "\\docshld2.dsv", fileEntries, this);
								// bug fix: beta 1.0 wasn't detecting archives older than 2.2, this bit of code would
								// change the primary destination to the first one that an old archive existed, resulting
								// in data loss.  We need to be smarter with beta2 since there are more people out
								// there that will have problems
								if(Archive.isLoaded){
									Settings.DS_iPrimaryDestIndex=i;
									primaryFound=true;
									AddLogEntry("New primary archive found at destination '" + destination + "'");
									// A copy job is queued that names the old primary's archive
									// path, so the queue thread can restore it from the newly
									// found archive.
									JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, ((String)DestinationListBox.Items[oldPrimaryIndex]) + "\\docshld2.dsv"));
									break;
								}
							}
						}
					}
					// Archive is non-null at this point, which AddListEntry relies on when it
					// reads archiveSize.
					if(primaryFound){
						LogDebug("Primary is valid, building document list");
						RefreshDocumentList();
						LogDebug("Finished building document list");
						FileInfo archiveFile=new FileInfo(((String)DestinationListBox.Items[Settings.DS_iPrimaryDestIndex]) + "\\docshld2.dsv");
						long diskLimit=Int32.Parse(Settings.DS_sDiskLimitSpace);

						// too big - log but don't take action yet
						if(IsArchiveOverLimit()){
							archiveOverLimit =  true;
						}

						// copy to any destinations we found missing archives for
						for(int i=0; i<Settings.DS_destinationList.Count; i++){
							if(i==Settings.DS_iPrimaryDestIndex){
								continue;
							}

							String otherDestination = (String)Settings.DS_destinationList[i];
							if(!File.Exists(otherDestination + "\\docshld2.dsv")){
								AddLogEntry("At startup at least one destination was missing an archive, correcting...");
								// could get better performance by passing the file path right now
								// to this command since we already read it in
								JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, otherDestination + "\\docshld2.dsv" ));
								break;
							}
						}
					}
					else{

						// make a blank copy - check each destination until we find one that works
						for(int i=0; i<DestinationListBox.Items.Count; i++){							

							String destination = (String)DestinationListBox.Items[i];
							if(!Directory.Exists(destination)){
								Directory.CreateDirectory(destination);
							}
							Archive = new ArchiveStore.SnapshotArchive(((String)DestinationListBox.Items[i]) + "\\docshld2.dsv", this);
							if(Archive.isLoaded){
								Settings.DS_iPrimaryDestIndex=i;
								AddLogEntry("Created archive at destination '" + destination + "' - using as primary archive");
								primaryFound=true;
								break;
							}
						}
					}

					// With no usable archive, Archive stays null. Every later use in the
					// constructor checks it first.
					if(!primaryFound){
						System.Windows.Forms.MessageBox.Show("Unable to read or create an archive in any of the current destinations"
							,"Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Archive=null;
					}



				
				}
				
				// establish default initial display state for configurational items
				emailGroupLabel.Visible=true;
				notifyEmailCheckBox.Visible=true;
				EmailTextBox.Visible=true;
				DestinationListBox.Visible=true;
				addDestinationButton.Visible=true;
				removeDestinationButton.Visible=true;
				smtpLabel.Visible=true;
											
			
				// A disabled shield prompts once. Yes turns the check box on, and any other answer
				// leaves the status label in warning colors.
				if(!ShieldCheckBox.Checked){
					
					DialogResult answer = System.Windows.Forms.MessageBox.Show(null, "ZalveNor is currently disabled.  Your documents\nare vulnerable to accidental erasure/overwrite.\n\nDo you want to enable ZalveNor?",
						"Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
					if(answer.Equals(DialogResult.Yes)){
						ShieldCheckBox.Checked=true;
			
					}else{
						ShieldStatusLabel.ForeColor=Color.OrangeRed;
						ShieldStatusLabel.Text="SHIELDING IS DISABLED!!!";
					
					}
				}else{
					ShieldStatusLabel.ForeColor=Color.LightGreen;
				}
				// DS_bEnabled follows the check box, so an answer given in the prompt is persisted
				// by the save that follows.
				Settings.DS_bEnabled=ShieldCheckBox.Checked;


				// This save persists any primary index chosen above, the cleared deletion list and
				// the enabled flag.
				SaveSettings();

				if(sysTrayCheckBox.Checked){
					LogDebug("Setting notify icon visible");
					TrayIcon.Visible=true;
				}else{
					LogDebug("Setting notify icon NOT visible");
					TrayIcon.Visible=false;
				}
				

				if(Archive!=null){
					// The limit is stored as megabytes in a string. For example, "100" gives
					// 104857600 bytes; an archive of 52428800 bytes is then 50 percent, and the
					// fraction is truncated to an int for the tray text.
					long diskLimit=Int32.Parse(Settings.DS_sDiskLimitSpace);
					diskLimit*=(1024*1024);
					float percentUsed=(float)Archive.archiveSize * 100 / (float)diskLimit;			
					UpdateTrayText((int)percentUsed);
				}
			
				// if there's other things in the archive but no files
				if(Archive!=null && Archive.needsCompaction==true){
					JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
				}
				
				// The gauge's paint handler is attached here and also in the catch, so the panel
				// draws whether startup succeeds or fails.
				DiskUsagePanel.Paint+=new System.Windows.Forms.PaintEventHandler(OnDiskUsagePaint);
				LogDebug("Invalidating guage");
				DiskUsagePanel.Invalidate();

				
				// A minimized start that also uses the tray hides the window entirely. Without the
				// tray, the window is only minimized.
				if(Settings.DS_bSysTray && startMinimized){
					LogDebug("DS_bSysTray is true, setting Visible to false");
					this.WindowState=FormWindowState.Minimized;
					// hide our window
					Visible=false;
				}else if(startMinimized){
					// minimize our window
					LogDebug("Setting windows state minimized");
					this.WindowState=FormWindowState.Minimized;

				}
				
				
				
				// The expiry and search threads start last, because the search thread reads the
				// type and folder lists that were filled from Settings above.
				ExpiryCheckThread = new Thread (new ThreadStart(CheckSubscriptionExpiry));
				ExpiryCheckThread.Start ();

				searchThread = new Thread (new ThreadStart(SearchFilesLoop));
				searchThread.Start ();

				// The main timer ticks once every second.
				mainTimer.Interval=1000;
				mainTimer.Start ();

				
				
				// Initialized becomes true only when the whole startup path has finished without
				// an exception.
				Initialized=true;
			}catch(Exception startupError){
				// Any exception thrown anywhere in startup ends here. The message is logged and
				// shown, and no threads started after the failing step are running.
				DiskUsagePanel.Paint+=new System.Windows.Forms.PaintEventHandler(OnDiskUsagePaint);
				LogDebug(startupError.Message);
				// A start that failed part-way is reported, and the program ends (without asking) once its window is up.
				System.Windows.Forms.MessageBox.Show(null, "ZalveNor could not start:\n" + startupError.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				ExitWithoutConfirm=true;
				Load+=delegate{ Close(); };
				return;
			}
		}

	
		/// <summary>
		/// Writes a timestamped line to the debug file only when debugMode is set. The file is
		/// opened in append mode, written and closed on each call, and any write error is
		/// swallowed.
		/// </summary>
		public void LogDebug(String message){
				
			if(debugMode){
				// Locking on the form serializes writers from the UI, queue, message and search
				// threads, which all call this method. Exit sits in finally, so the lock is
				// released even if the write fails.
				Monitor.Enter(this);
				try{
					DateTime now=DateTime.Now;
					StreamWriter writer = new StreamWriter("c:\\dsdebug.txt", true);
					writer.WriteLine(now.ToShortDateString() + " " + now.ToLongTimeString() + " - " + message);
					writer.Flush();
					writer.Close();
				}catch(Exception){
				}
				finally{
					Monitor.Exit(this);
				}
			}
		}




		/// <summary>
		/// Moves ScheduledTime forward by the interval for DS_iFtpAutoPref. For example, 4 adds 12
		/// hours, so 02:00 becomes 14:00. A value of 0 or one outside 1 to 8 leaves the time
		/// unchanged.
		/// </summary>
		private void AdvanceFtpTime(){
			// deal with autobackup preference settings
			switch(Settings.DS_iFtpAutoPref){
				case 1:
					ScheduledTime+=new TimeSpan(1, 0, 0);
					break;
				case 2:
					ScheduledTime+=new TimeSpan(3, 0, 0);
					break;
				case 3:
					ScheduledTime+=new TimeSpan(6, 0, 0);
					break;
				case 4:
					ScheduledTime+=new TimeSpan(12, 0, 0);
					break;
				case 5:
					ScheduledTime+=new TimeSpan(24, 0, 0);
					break;
				case 6:
					ScheduledTime+=new TimeSpan(36, 0, 0);
					break;
				case 7:
					ScheduledTime+=new TimeSpan(48, 0, 0);
					break;
				case 8:
					ScheduledTime+=new TimeSpan(72, 0, 0);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Builds one row for a FileEntry and links the two both ways: through the item's Tag and
		/// through entry.ListItem. The sub-items must follow the column order whose widths the
		/// constructor sets.
		/// </summary>
		private void AddListEntry(FileEntry entry){
			ListViewItem item = new ListViewItem(entry.sName);
			
			// A Color of 0 keeps the list's default fore color. Any other value is treated as an
			// ARGB integer.
			if(entry.Color!=0){
				item.ForeColor=Color.FromArgb((int)entry.Color);
			}
			
			item.Tag=entry;
			// Image 0 marks an active entry. Inactive entries get no image.
			if(entry.IsActive){
				item.ImageIndex=0;
			}
			item.SubItems.Add(entry.Extension);
			item.SubItems.Add(entry.SourcePath);
			entry.ListItem = item;
			// The snapshot count is right-aligned in a field of 5 characters, so the numbers line
			// up in the column.
			item.SubItems.Add(String.Format("{0,5}", ("" + entry.SnapshotCount)));
			
			// The size is shown as a share of the whole archive, which is why Archive must be
			// non-null here.
			item.SubItems.Add(FormatSizePercent(entry.SizeBytes, Archive.archiveSize));
			// Sizes use integer division into Kb. For example, 5000 bytes shows as 4, and anything
			// under 1024 bytes shows as "<1".
			item.SubItems.Add(String.Format("{0,10}Kb",  (entry.SizeBytes < 1024? "<1" : "" + (entry.SizeBytes / 1024))  )  ); 
			// Timestamps are formatted as year.month.day hour:minute:second on the 24-hour clock,
			// which sorts correctly as text.
			item.SubItems.Add(String.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}",  entry.LastSnapshotTime));
			item.SubItems.Add(String.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}",  entry.FirstSnapshotTime));

			DocumentListView.Items.Add(item);
			
		}

		/// <summary>
		/// Rebuilds the whole list from fileEntries in its order, clearing the items first so that
		/// no row is duplicated.
		/// </summary>
		private void RefreshDocumentList(){
			DocumentListView.Items.Clear();

			foreach(FileEntry entry in fileEntries){
				AddListEntry(entry);
			} 

		}





		// The search files thread - monitors the directory for changes
		private void SearchFilesLoop(){
			// stopRequested is checked once per pass here and once per folder below. A stop
			// request therefore takes effect within one folder scan or one sleep.
			while(true){		
				if(stopRequested){
					break;
				}

				// No search while an auto-add batch (code 7) runs, or its files not yet added are queued again.
				// The window's handle is needed to read its lists.
				if(ShieldCheckBox.Checked && !autoAddRunning && IsHandleCreated){

					// foundFiles is emptied before each pass, so only the files found in this pass
					// are handed on.
					foundFiles.Clear();

					// The lists are copied on the window's thread, where the user adds and removes their items.
					ArrayList typeNames=null, folders=null;
					// Invoke blocks this thread until the window's thread has copied both lists,
					// so the search works on a fixed snapshot of them.
					Invoke((MethodInvoker)delegate{ typeNames=new ArrayList(DocumentTypeCheckList.CheckedItems); folders=new ArrayList(MonitoredFolderListBox.Items); });

					String[] extensions = new String[typeNames.Count];
		
					int extensionCount=0;
					if(typeNames.Count>0 && folders.Count>0){
						// find the extensions
						foreach(String typeName in typeNames){
							// Each checked type name must carry its extension in parentheses. For
							// example, in "Word (doc)" openIndex is 5 and closeIndex is 9, so
							// Substring(6, 3) yields "doc".
							int openIndex=typeName.IndexOf("(");
							int closeIndex=typeName.IndexOf(")");
							String extension=typeName.Substring(openIndex+1, closeIndex-openIndex-1);
							extensions[extensionCount++]=extension;
					
						}

						// iterate through all the folders
						foreach(String folder in folders){

							if(stopRequested){ 
								break;
							}

							LogDebug("searchFilesThread - adding folder " + folder + "(" + string.Join(",", extensions) + ")");
							// Every folder is searched with the same full set of extensions.
							AddFolderContents(folder, extensions);
						}
					}

					// see if we have any files to log yet
					if(foundFiles.Count>0){
						// much faster to clone an array
						filesToAutoAdd=(ArrayList)foundFiles.Clone();
						JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_AUTO_ADD, null));						
					}

					// sleep the search interval
					Thread.Sleep(searchSleepSeconds*1000);
					
				}
				else{
					// While shielding is off, a batch is running or the window has no handle yet,
					// the loop polls every second instead.
					Thread.Sleep(1000);
				}
			}
		}

		
		/// <summary>
		/// Returns true when every character from start to the end of text is '*'. A start at or
		/// past the end also returns true, because the remaining tail is empty.
		/// </summary>
		private bool AllStarsFrom(String text, int start){
			int length=text.Length;
			for(int i=start; i<length; i++){
				if(text[i]!='*'){
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Matches pattern from patternIndex against text from textIndex, one character per call.
		/// '?' consumes exactly one character, '*' consumes zero or more, and any other character
		/// must match exactly, with case counted. Recursion depth grows with the length of the
		/// text.
		/// </summary>
		private bool MatchWildcardFrom(
			string pattern,
			int patternIndex,
			string text,
			int textIndex)
		{
			if ( textIndex == text.Length )
			{
				// Once the text is used up, the match succeeds only if the rest of the pattern is
				// empty or made of stars. For example, "a*" matches "a", but "a?" does not.
				if ( patternIndex == pattern.Length ) return true;
				return AllStarsFrom(pattern,patternIndex);
			} 
			else if ( patternIndex == pattern.Length ) return false; 
			else 
			{
				switch ( pattern[patternIndex] ) 
				{
					case '?' :
						return MatchWildcardFrom(pattern,patternIndex+1,
							text,textIndex+1);
					case '*' :
						// A star at the very end of the pattern matches whatever text is left.
						if ( patternIndex == pattern.Length-1 ) return true;
						bool matched;
						// The star is first tried as matching nothing. Only if that fails does it
						// swallow one more character and try again, so "*.doc" against "a.doc"
						// fails on '.' versus 'a', then swallows 'a' and matches the rest.
						matched=MatchWildcardFrom(pattern,
							patternIndex+1,
							text,
							textIndex);
						if ( ! matched ) 
							matched=MatchWildcardFrom(pattern,
								patternIndex,
								text,
								textIndex+1);
						return matched;
				}
				if ( !( pattern[patternIndex] == text[textIndex] ) ) return false;
				return MatchWildcardFrom(pattern,
					patternIndex+1,
					text,
					textIndex+1);
			}
		}

		/// <summary>
		/// Compares the whole pattern with the whole text from their starts. For example, "*.txt"
		/// matches "notes.txt" but not "notes.TXT".
		/// </summary>
		public bool MatchesWildcard(string pattern,string text){ return MatchWildcardFrom(pattern,0,text,0); }
	



		}
}
