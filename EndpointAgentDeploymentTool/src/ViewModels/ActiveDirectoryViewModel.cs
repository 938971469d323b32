/*
 * Loads an Active Directory domain's organizational units and computers alongside the Nebula group
 * tree, and links the two through a map. It lets the user preview, apply and then deploy the
 * selected OU structure as Nebula groups. Initialize resets all state and starts the two loads on
 * the dispatcher under a fresh cancellation token, plus a third task that waits for both and then
 * pushes the map onto the OUs. Changes on the action panel drive the rest: new credentials or a
 * retry reload everything, entering preview merges the selected OUs' groups into the tree after
 * backing it up, and cancelling restores that backup. ApplyNebulaGroups creates the previewed
 * groups in the cloud, uploads each computer's OU, then either refreshes the mapping and offers
 * Deploy or reloads on failure.
 */
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Services;
using EndpointAgentDeploymentTool.UIHelpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EndpointAgentDeploymentTool.ViewModels
{
	/// <summary>
	/// Its busy and error flags are mirrored onto the action panel, so the panel's buttons follow
	/// the load state.
	/// </summary>
	public class ActiveDirectoryViewModel : NotifyPropertyChangedBase, IApplyGroupStructure
	{
		private static readonly Common.Logging.ILog Logger = Common.Logging.LogManager.GetLogger("ActiveDirectoryViewModel");

		public string Title { get; set; }
		public string Description { get; set; }
		public string Scan { get; set; }
		public string PushToNebula { get; set; }

		private ObservableCollection<OrganizationalUnit> ous = new ObservableCollection<OrganizationalUnit>();

		public ObservableCollection<OrganizationalUnit> OUs {
			get
			{
				return this.ous;
			}
			set
			{
				this.ous = value;
				this.FirePropertyChanged(nameof(OUs));
			}
		}

		private string domainName = string.Empty;

		public string DomainName
		{
			get
			{
				return this.domainName;
			}
			set
			{
				if (value != this.domainName)
				{
					this.domainName = value;
					this.FirePropertyChanged(nameof(DomainName));
				}
			}
		}

		/// <summary>
		/// Serializes the reset part of Initialize so two reloads cannot clear state and swap token
		/// sources at once; the load tasks themselves start outside the lock.
		/// </summary>
		private object sync = new object();

		/// <summary>
		/// The action panel is built here before any loading or error flag can change, because
		/// those setters write straight into it; the field defaults start both loading flags at
		/// true without running the setters.
		/// </summary>
		public ActiveDirectoryViewModel(IActiveDirectoryService adService, IDispatcher dispatcher, IModalHost modalHost, IDialogHost dialogHost, INebulaCommunication nebulaCommunication, INavHost navHost, IProbeHost probeHost, IMessageBox messageBox, CancellationToken cancelToken) : base(dispatcher)
		{
			this.adService = adService;
			this.cancelToken = cancelToken;
			this.modalHost = modalHost;
			this.navHost = navHost;
			this.probeHost = probeHost;
			this.nebulaCommunication = nebulaCommunication;

			this.ADActionPanelViewModel = new ADActionPanelViewModel(this, dialogHost);
			this.ADActionPanelViewModel.PropertyChanged += OnADActionPropertyChanged;
			this.ADSearchViewModel = new ADSearchViewModel(this, dispatcher, messageBox);
		}

		private IActiveDirectoryService adService;
		private readonly IModalHost modalHost;
		private readonly INavHost navHost;
		private readonly IProbeHost probeHost;
		private CancellationToken cancelToken;
		/// <summary>
		/// The next Initialize cancels internalCancellationSource; linked joins it with the outer
		/// token, so either one stops a running load.
		/// </summary>
		private CancellationTokenSource linked, internalCancellationSource;
		private Task lastSync;
		private Task lastNebulaSync;

		/// <summary>
		/// Set by the AD load; read by the machine-to-OU upload on apply and handed to the probe
		/// host on Deploy.
		/// </summary>
		private IEnumerable<ADComputer> adComputers;
		private INebulaCommunication nebulaCommunication;

		public ObservableCollection<NebulaGroup> nebulaGroups = new ObservableCollection<NebulaGroup>();

		public ObservableCollection<NebulaGroup> NebulaGroups
		{
			get
			{
				return this.nebulaGroups;
			}
			set
			{
				this.nebulaGroups = value;
				this.FirePropertyChanged(nameof(NebulaGroups));
			}
		}

		/// <summary>
		/// Filled by passing it by ref to FillInOUNebulaMap on each top-level group, during the
		/// load and in CreateOUNebulaMap, then read by every OU in UpdateOUNebulaMapping.
		/// </summary>
		private Dictionary<string, NebulaGroup> adNebulaMap = new Dictionary<string, NebulaGroup>();

		/// <summary>
		/// Snapshot taken when preview starts and restored on cancel; null means there is nothing
		/// to restore.
		/// </summary>
		private ObservableCollection<NebulaGroup> backupNebulaGroups;
		private Dictionary<string, NebulaGroup> backupAdNebulaMap;

		private List<OrganizationalUnit> potentialRootGroups = new List<OrganizationalUnit>();
		/// <summary>
		/// Holds the top-level groups that the current preview added or linked, in display order;
		/// apply creates exactly these.
		/// </summary>
		private List<NebulaGroup> newNebulaGroups = new List<NebulaGroup>();

		/// <summary>
		/// Filled only after every new group was created, then passed with the computers to the
		/// probe host by Deploy.
		/// </summary>
		private Dictionary<string, NebulaGroup> deployMap = new Dictionary<string, NebulaGroup>();

		public ADActionPanelViewModel ADActionPanelViewModel { get; private set; }

		public ADSearchViewModel ADSearchViewModel { get; set; }

		public bool IsActiveView { get; set; }

		public string ChangeCredentialsLabel
		{
			get
			{
				return "Change Credentials";
			}
		}

		public string LoadingMessage
		{
			get
			{
				return "Loading Organization";
			}
		}

		/// <summary>
		/// True while either load runs; AD finished with Nebula still loading gives true, so
		/// IsReady stays false.
		/// </summary>
		public bool IsLoading
		{
			get
			{
				return IsADLoading || IsNebulaLoading;
			}
		}

		private bool isADLoading = true;

		public bool IsADLoading
		{
			get { return isADLoading; }
			set
			{
				if (isADLoading != value)
				{
					isADLoading = value;
					// Both flags are combined rather than copying the changed one, so the panel
					// stays busy until the second load also finishes.
					ADActionPanelViewModel.IsLoading = IsADLoading || IsNebulaLoading;
					FirePropertyChanged(nameof(IsADLoading));
					// IsLoading and IsReady have no backing field, so bindings learn of their
					// change only through these extra notifications.
					FirePropertyChanged(nameof(IsLoading));
					FirePropertyChanged(nameof(IsReady));
				}
			}
		}

		private bool isNebulaLoading = true;

		public bool IsNebulaLoading
		{
			get { return isNebulaLoading; }
			set
			{
				if (isNebulaLoading != value)
				{
					isNebulaLoading = value;
					ADActionPanelViewModel.IsLoading = IsADLoading || IsNebulaLoading;
					FirePropertyChanged(nameof(IsNebulaLoading));
					FirePropertyChanged(nameof(IsLoading));
					FirePropertyChanged(nameof(IsReady));
				}
			}
		}

		public bool IsReady
		{
			get
			{
				return !IsLoading && !IsInitializationError;
			}
		}

		public bool IsInitializationError
		{
			get
			{
				return IsADInitError || IsNebulaInitError;
			}
		}

		private bool isADInitError = false;

		public bool IsADInitError
		{
			get { return isADInitError; }
			set
			{
				if (value != isADInitError)
				{
					isADInitError = value;
					ADActionPanelViewModel.IsInitializationError = IsInitializationError;
					FirePropertyChanged(nameof(IsADInitError));
					FirePropertyChanged(nameof(IsInitializationError));
					FirePropertyChanged(nameof(IsReady));
					FirePropertyChanged(nameof(this.ErrorHeader));
					FirePropertyChanged(nameof(this.ErrorMessage));
					FirePropertyChanged(nameof(this.ErrorAction));
				}
			}
		}

		private bool isNebulaInitError = false;

		public bool IsNebulaInitError
		{
			get { return isNebulaInitError; }
			set
			{
				if (value != isNebulaInitError)
				{
					isNebulaInitError = value;
					ADActionPanelViewModel.IsInitializationError = IsInitializationError;
					FirePropertyChanged(nameof(IsNebulaInitError));
					FirePropertyChanged(nameof(IsInitializationError));
					FirePropertyChanged(nameof(IsReady));
					FirePropertyChanged(nameof(this.ErrorHeader));
					FirePropertyChanged(nameof(this.ErrorMessage));
					FirePropertyChanged(nameof(this.ErrorAction));
				}
			}
		}

		/// <summary>
		/// When both loads failed the AD text wins because it is tested first; ErrorMessage and
		/// ErrorAction keep the same order.
		/// </summary>
		public string ErrorHeader
		{
			get
			{
				if (IsADInitError)
				{
					return "Error with active directory access";
				}
				else if (IsNebulaInitError)
				{
					return "Error Communicating with Draberia Nebula platform";
				}
				else
				{
					return "Error";
				}
			}
		}

		public string ErrorMessage
		{
			get
			{
				if (IsADInitError)
				{
					return "Unable to access Active Directory with provided credentials.";
				}
				else if (IsNebulaInitError)
				{
					return "Unable to retrieve information from Draberia Nebula platform.";
				}
				else
				{
					return "There was an undetermined error.";
				}
			}
		}

		public string ErrorAction
		{
			get
			{
				if (IsADInitError)
				{
					return "Please retry or supply alternative credentials.";
				}
				else if (IsNebulaInitError)
				{
					return "Please check network connections and retry.";
				}
				else
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Depends on the panel's preview flag, so OnADActionPropertyChanged raises a change for it
		/// whenever that flag changes.
		/// </summary>
		public string HeaderText
		{
			get
			{
				if (this.ADActionPanelViewModel.IsPreviewing)
				{
					return TranslationService.GetValue("ADPreviewDescription");
				}
				else
				{
					return TranslationService.GetValue("ADImportDescription");
				}
			}
		}

		#region IApplyGroupStructure

		private ADImportStatus status = ADImportStatus.None;

		public ADImportStatus Status
		{
			get
			{
				return this.status;
			}
			set
			{
				if (value != this.status)
				{
					this.status = value;
					this.FirePropertyChanged(nameof(Status));
				}
			}
		}

		/// <summary>
		/// Each branch reads the new value from the sender; a sender that is not the panel counts
		/// as false.
		/// </summary>
		private void OnADActionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ADActionPanelViewModel model = sender as ADActionPanelViewModel;
			if (e.PropertyName == nameof(ADActionPanelViewModel.Creds))
			{
				// New credentials mean a different view of AD, so everything is reloaded from
				// scratch.
				Initialize();
			}
			else if (e.PropertyName == nameof(ADActionPanelViewModel.IsPreviewing))
			{
				UpdateNebulaGroups(model?.IsPreviewing ?? false);
				this.FirePropertyChanged(nameof(this.HeaderText));
			}
			else if (e.PropertyName == nameof(ADActionPanelViewModel.IsCancelled))
			{
				// Only a change to true restores the backup; resetting the flag to false does
				// nothing here.
				if (model?.IsCancelled ?? false)
				{
					Cancelled();
				}
			}
			else if (e.PropertyName == nameof(ADActionPanelViewModel.ShouldRetryInitialization) && (model?.ShouldRetryInitialization ?? false))
			{
				// Initialize sets the flag back to false; that change must not load a second time.
				RetryInitialization();
			}
		}

		private void RetryInitialization()
		{
			Initialize();
		}

		/// <summary>
		/// Each top-level group is replaced by its Clone and the map is copied into a new
		/// dictionary with the same keys and values, so preview can insert and reorder groups in
		/// the live collection.
		/// </summary>
		private void MakeBackups()
		{
			ObservableCollection<NebulaGroup> groupsCopy = new ObservableCollection<NebulaGroup>();
			foreach (NebulaGroup ng in this.NebulaGroups)
			{
				NebulaGroup ngCopy = ng.Clone();
				groupsCopy.Add(ngCopy);
			}
			this.backupNebulaGroups = groupsCopy;

			Dictionary<string, NebulaGroup> map = new Dictionary<string, NebulaGroup>();
			foreach (KeyValuePair<string, NebulaGroup> kvp in this.adNebulaMap)
			{
				map.Add(kvp.Key, kvp.Value);
			}
			this.backupAdNebulaMap = map;
		}

		private void CreateOUNebulaMap()
		{
			adNebulaMap.Clear();

			foreach (NebulaGroup group in this.NebulaGroups)
			{
				group.FillInOUNebulaMap(ref adNebulaMap);
			}
		}

		private void UpdateOUNebulaMapping()
		{
			foreach (OrganizationalUnit ou in this.OUs)
			{
				ou.UpdateNebulaGroupsFromMap(adNebulaMap);
			}
			FirePropertyChanged(nameof(this.OUs));
		}

		/// <summary>
		/// Throws on null; otherwise the previous deploy map is discarded before each group adds
		/// its entries.
		/// </summary>
		private void UpdateDeployMap(List<NebulaGroup> groupsToDeploy)
		{
			if (groupsToDeploy == null)
			{
				throw new ArgumentNullException(nameof(groupsToDeploy));
			}
			this.deployMap.Clear();
			foreach (NebulaGroup ng in groupsToDeploy)
			{
				ng.FillInOUNebulaMap(ref this.deployMap);
			}
		}

		/// <summary>
		/// Each backup is nulled after use, so a second cancel leaves the current state alone;
		/// assigning through NebulaGroups raises the change for the view.
		/// </summary>
		private void RestoreFromBackups()
		{
			if (this.backupNebulaGroups != null)
			{
				NebulaGroups = this.backupNebulaGroups;
				this.backupNebulaGroups = null;
			}
			
			if (this.backupAdNebulaMap != null)
			{
				this.adNebulaMap = this.backupAdNebulaMap;
				this.backupAdNebulaMap = null;
			}
		}

		private void ClearBackups()
		{
			this.backupNebulaGroups = null;
			this.backupAdNebulaMap = null;
		}

		/// <summary>
		/// Runs on every change of the preview flag but acts only when it turns true; leaving
		/// preview keeps the merged groups until a cancel or a reload replaces them.
		/// </summary>
		private void UpdateNebulaGroups(bool isPreviewing)
		{
			if (isPreviewing)
			{
				MakeBackups();
				this.newNebulaGroups.Clear();
				this.potentialRootGroups.Clear();
				this.potentialRootGroups = GetFirstSelected(this.OUs).ToList();
				// index runs across all roots, so previewed groups land at the top in creation
				// order. Example: tree [A, B] where B has no OU id, roots yield B and C; B links
				// and moves to 0 giving [B, A], C is new and goes to 1 giving [B, C, A], and
				// newNebulaGroups becomes [B, C].
				int index = 0;
				bool canApply = true;
				foreach (OrganizationalUnit ou in this.potentialRootGroups)
				{
					IEnumerable<NebulaGroup> groups = ou.CreateNebulaGroups();
					if (groups != null)
					{
						foreach (NebulaGroup ng in groups)
						{
							NebulaGroup link;
							if (!AttemptToLink(ng, NebulaGroups, out link))
							{
								// MarkConflicts is the left operand, so it still runs and flags
								// clashes after canApply has turned false; one conflict blocks
								// apply for the whole preview.
								canApply = !MarkConflicts(ng) && canApply;
								NebulaGroups.Insert(index++, ng);
								this.newNebulaGroups.Add(ng);
							}
							else
							{
								// The linked group is moved, not duplicated, so the tree keeps a
								// single instance.
								NebulaGroups.Remove(link);
								NebulaGroups.Insert(index++, link);
								this.newNebulaGroups.Add(link);
							}
						}
						FirePropertyChanged(nameof(NebulaGroups));
					}
				}
				this.ADActionPanelViewModel.CanApply = canApply;
			}
		}

		/// <summary>
		/// Compares names, ignoring case, against the current top-level groups only; the candidate
		/// is not inserted yet, so any match is another group. Both sides are flagged, and the
		/// result stays true if the candidate's flag was already set.
		/// </summary>
		private bool MarkConflicts(NebulaGroup potentialGroup)
		{
			IEnumerable<NebulaGroup> itemConflicts = NebulaGroups.Where(ng => ng.Name.Equals(potentialGroup.Name, StringComparison.InvariantCultureIgnoreCase));
			if (itemConflicts.Any())
			{ 
				potentialGroup.IsSiblingConflict = true;
				//fix the root conflicts as well
				foreach (NebulaGroup ng in itemConflicts)
				{
					ng.IsSiblingConflict = true;
				}
			}
			return potentialGroup.IsSiblingConflict;
		}

		/// <summary>
		/// Only a same-named group with an empty OuObjectId can be reused, so a group already tied
		/// to an OU is never taken over. On a match, the OU id goes to Link and each child is
		/// matched one level down, or appended to the matched group's children.
		/// </summary>
		private bool AttemptToLink(NebulaGroup potentialGroup, IEnumerable<NebulaGroup> list, out NebulaGroup link)
		{
			link = list.FirstOrDefault(ng => ng.Name.Equals(potentialGroup.Name, StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(ng.OuObjectId));

			if (link != null)
			{
				link.Link(potentialGroup.OuObjectId);
				foreach (NebulaGroup ng in potentialGroup.Children)
				{
					NebulaGroup next;
					if (!AttemptToLink(ng, link.Children, out next))
					{
						link.Children.Add(ng);
					}
				}
				return true;
			}
			return false;
		}

		private void Cancelled()
		{
			RestoreFromBackups();
		}

		/// <summary>
		/// Roots come from GetFirstSelects(true) on each top-level OU, in OU order; an OU returning
		/// null adds nothing.
		/// </summary>
		private IEnumerable<OrganizationalUnit> GetFirstSelected(IEnumerable<OrganizationalUnit> ouList)
		{
			List<OrganizationalUnit> result = new List<OrganizationalUnit>();
			foreach (OrganizationalUnit ou in ouList)
			{
				IEnumerable<OrganizationalUnit> firstSelecteds = ou.GetFirstSelects(true);
				if (firstSelecteds != null)
				{
					result.AddRange(firstSelecteds);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns true if at least one group failed; every group is still attempted after a
		/// failure, which is only logged.
		/// </summary>
		private async Task<bool> CreateGroupsInNebulaCloud(List<NebulaGroup> listOfNewNebulaGroups)
		{
			bool error = false;
			if (listOfNewNebulaGroups == null)
			{
				throw new ArgumentNullException(nameof(listOfNewNebulaGroups));
			}
			foreach (NebulaGroup newGroup in listOfNewNebulaGroups)
			{
				try
				{
					await newGroup.CreateGroupInNebulaCloud(this.nebulaCommunication);
				}
				catch (Exception ex)
				{
					error = true;
					Logger.Error("Error creating groups", ex);
				}
			}
			return error;
		}

		/// <summary>
		/// Shows a processing dialog without a dismiss button, runs the cloud work on a background
		/// task and returns at once; Status ends as Success or Error.
		/// </summary>
		public void ApplyNebulaGroups()
		{
			Status = ADImportStatus.Processing;
			InWindowModalDialogViewModel model = new InWindowModalDialogViewModel(modalHost)
			{
				ShowDismiss = false,
				HeadingText = "PROCESSING...",
				DetailsText = "Please wait while your Active Directory structure is replicated into Draberia Nebula platform",
				Icon = DialogIconEnum.Processing
			};
			this.modalHost.ShowModal(model);

			bool error = false;
			Task.Run(async () => 
			{
				error = await this.CreateGroupsInNebulaCloud(newNebulaGroups);
				if (!error)
				{
					// A later upload failure still yields Error, and the Initialize that follows
					// clears this map again.
					UpdateDeployMap(newNebulaGroups);
				}

				try
				{
					// Pairs each computer's GUID with its parent's GUID; if the AD load never set
					// adComputers, Select throws here and the catch marks an error.
					await nebulaCommunication.UploadADMachineMapping(
						this.adComputers.Select(c => new DrameRex.Domain.DataContract.NebulaMachineGroupMapping {
							MachineObjectId = c.ObjectGuid,
							OUObjectId = c.ParentObjectGuid
						}));
				}
				catch (Exception ex)
				{
					Logger.Error("Could not import endpoint/ou mapping", ex);
					error = true;
				}

				if (!error)
				{
					Status = ADImportStatus.Success;
				}
				else
				{
					Status = ADImportStatus.Error;
				}

				// Bound collections and dialogs are touched from here on, so the rest runs on the
				// dispatcher.
				this.dispatcher.Invoke(() =>
				{
					// Backups are dropped so a later cancel cannot roll back past this apply. On
					// Success the tree already holds the created groups and the map is rebuilt
					// from it; on Error everything is reloaded.
					ClearBackups();
					if (Status == ADImportStatus.Success)
					{
						CreateOUNebulaMap();
						UpdateOUNebulaMapping();
					}
					else if (Status == ADImportStatus.Error)
					{
						Initialize();
					}

					this.ADActionPanelViewModel.IsApplying = false;
					// Setting preview false raises the panel's change, which reaches
					// UpdateNebulaGroups but does nothing there.
					this.ADActionPanelViewModel.IsPreviewing = false;

					if (Status == ADImportStatus.Success)
					{
						model = new InWindowModalDialogViewModel(modalHost, new MenuItemViewModel() { Text = "Deploy", IsEnabled = true, Command = new ActionCommand { Action = Deploy } })
						{
							ShowDismiss = true,
							HeadingText = "SUCCESSFUL IMPORT",
							DetailsText = "Your Active Directory structure has successfully been imported into the Draberia Nebula platform. Click Deploy to begin the Deployment of the Draberia software to your endpoints.",
							Icon = DialogIconEnum.Success
						};
						this.modalHost.ShowModal(model);
					}
					else if (Status == ADImportStatus.Error)
					{
						model = new InWindowModalDialogViewModel(modalHost)
						{
							ShowDismiss = true,
							HeadingText = "ERROR WITH GROUP CREATION",
							DetailsText = "Unable to create groups",
							Icon = DialogIconEnum.Warning
						};
						this.modalHost.ShowModal(model);
					}
				});
			}, this.cancelToken);
		}

		/// <summary>
		/// Closes the success dialog and hands the loaded computers with the deploy map to the
		/// probe host.
		/// </summary>
		private void Deploy()
		{
			this.modalHost.DismissModal();
			this.probeHost.ADImport(this.adComputers, this.deployMap);
		}

		#endregion

		public void Initialize()
		{
			lock(sync)
			{
				// A previous run exists only after the first call; its AD task gets up to five
				// seconds before the state is cleared beneath it.
				if (this.internalCancellationSource != null)
				{
					this.internalCancellationSource.Cancel();
					this.lastSync.Wait(TimeSpan.FromSeconds(5));
				}
				IsADInitError = false;
				IsNebulaInitError = false;
				IsADLoading = true;
				IsNebulaLoading = true;
				// Resetting the retry flag lets the panel raise it again for the next retry.
				ADActionPanelViewModel.ShouldRetryInitialization = false;
				OUs.Clear();
				FirePropertyChanged(nameof(this.OUs));
				NebulaGroups.Clear();
				FirePropertyChanged(nameof(this.NebulaGroups));
				this.adNebulaMap.Clear();
				this.deployMap.Clear();
				this.internalCancellationSource = new CancellationTokenSource();
				this.linked = CancellationTokenSource.CreateLinkedTokenSource(this.cancelToken, this.internalCancellationSource.Token);

				// Leaves any preview, since the groups it merged went with the cleared tree.
				ADActionPanelViewModel.IsPreviewing = false;
				ADSearchViewModel.Initialize();
			}

			// Each load keeps the token it started with, so once a later Initialize cancels it, it
			// neither reports an error nor fills the new lists.
			var token = this.linked.Token;
			lastSync = Task.Run(() =>
			{
				dispatcher.Invoke(async () =>
				{
					//AD data sync
					try
					{
						if (ADActionPanelViewModel.Creds != null)
						{
							adService.NetworkCredentialsToUse = ADActionPanelViewModel.Creds.Credentials;
						}
						else
						{
							adService.NetworkCredentialsToUse = null;
						}

						// Domain name, OUs and computers are fetched in that order, and
						// cancellation is checked only after all three return.
						DomainName = await adService.GetDomainName(token);
						List<OrganizationalUnit> ous = await adService.RetrieveOrganizationalUnits(token);

						//minor optimization
						//get the endpoint/ou association from a different search
						//so as to avoid re-iterating over all ous and their endpoints again
						adComputers = await adService.RetrieveComputers(token);
						if (token.IsCancellationRequested)
						{
							return;
						}
						foreach (ADComputer computer in adComputers)
						{
							computer.Domain = DomainName;
						}

						foreach (OrganizationalUnit ou in ous)
						{
							try
							{
								ou.SelectionType = DrameRex.Domain.Enums.SelectionType.Binary;

								OUs.Add(ou);
							}
							catch (Exception ex)
							{
								IsADInitError = true;
								throw ex;
							}
						}
						FirePropertyChanged(nameof(OUs));

						IsADLoading = false;
					}
					catch (Exception ex) when (!token.IsCancellationRequested)
					{
						IsADInitError = true;
						throw ex;
					}
				});
			}, linked.Token);

			lastNebulaSync = Task.Run(() =>
			{
				dispatcher.Invoke(async () =>
				{
					try
					{
						IEnumerable<NebulaGroup> groups = await this.nebulaCommunication.GetNebulaGroupTree();
						if (token.IsCancellationRequested)
						{
							return;
						}

						foreach (NebulaGroup group in groups)
						{
							try
							{
								// Each top-level group adds its entries to the shared map as it
								// joins the tree.
								group.FillInOUNebulaMap(ref this.adNebulaMap);

								NebulaGroups.Add(group);
							}
							catch (Exception ex)
							{
								IsNebulaInitError = true;
								throw ex;
							}
						}
						FirePropertyChanged(nameof(NebulaGroups));

						IsNebulaLoading = false;
					}
					catch (Exception ex) when (!token.IsCancellationRequested)
					{
						IsNebulaInitError = true;
						throw ex;
					}
				});
			}, linked.Token);

			Task.Run(() =>
			{
				dispatcher.Invoke(async () =>
				{
					// IsLoading already covers both loads, so this polls every 100 ms until each
					// has cleared its flag, since the mapping needs both OUs and map filled.
					while (this.IsLoading || this.IsNebulaLoading)
					{
						await Task.Delay(100);
					}
					//on load creation of the mapping
					UpdateOUNebulaMapping();
				});
			}, this.linked.Token);
		}

		/// <summary>
		/// Stepping through search results is ignored unless this view is active, AD data has
		/// loaded and no preview is shown; ExecuteNextSearch uses the same test.
		/// </summary>
		public void ExecutePrevSearch()
		{
			if (this.IsActiveView && !this.IsADLoading && !ADActionPanelViewModel.IsPreviewing)
			{
				ADSearchViewModel.ExecutePrevSearch();
			}
		}

		public void ExecuteNextSearch()
		{
			if (this.IsActiveView && !this.IsADLoading && !ADActionPanelViewModel.IsPreviewing)
			{
				ADSearchViewModel.ExecuteNextSearch();
			}
		}
	}

	/// <summary>
	/// Its ApplyCommand only opens a processing dialog with a dismiss button on the given modal
	/// host.
	/// </summary>
	public class ADApplyActivePanelViewModel : NotifyPropertyChangedBase
	{
		private readonly IModalHost modalHost;
		private readonly IDialogHost dialogHost;

		public ActionCommand ApplyCommand { get; private set; }

		public ADApplyActivePanelViewModel(IModalHost modalHost, IDialogHost dialogHost)
		{
			this.modalHost = modalHost;
			this.dialogHost = dialogHost;

			ApplyCommand = new ActionCommand
			{
				Action =  () => {

					InWindowModalDialogViewModel model = new InWindowModalDialogViewModel(modalHost)
					{
						ShowDismiss = true,
						HeadingText = "HEading",
						DetailsText = "Details",
						Icon = DialogIconEnum.Processing
					};					
					modalHost.ShowModal(model);
				}
			};
		}
	}
}
