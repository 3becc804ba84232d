/*
 * Connects the admin UI to the server's maintenance helpers by implementing IAppBridge, with most
 * members forwarding straight to static helpers (CommonPMPBaseForAppSlots, AppCompleteGenericPMP,
 * CommonServer, PeriodicActionExecuter) and the class keeping no state of its own. A few methods
 * do work here: they turn result lists into text, rebuild server-side job definitions from an
 * application's current model version, and build HTML-fragment debug reports of sync blocks. The
 * two sync-block reports share GetTextRepOfChangeBlock to render one changed object and its
 * members.
 */
using System;
using System.Collections.Generic;
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;
using Eco;
using Eco.Ocl;
using MDriven.MDrivenServer;
using Eco.Ocl.Heritage;
using Eco.Modlr.ExtendedModelLayer;
using Microsoft.AspNetCore.SignalR.Client;
using Eco.DataRepresentation;
using MDriven.Persistence;
using Eco.Database;

namespace AppCompleteGeneric {
	public class AppBridge : IAppBridge {
		public void EnsureMDrivenServerSynk(string dbidstr) =>
			CommonPMPBaseForAppSlots.EnsureMDrivenServerSynk(dbidstr);

		public void EnsureAdminTables(string dbidstr, ACApplication acApplication) {
			CommonPMPBaseForAppSlots.EnsureAdminTables(dbidstr,acApplication);
		}

		public void EnsureVersioningTablesInDB(string dbidstr) {
			CommonPMPBaseForAppSlots.EnsureVersioningTablesInDB(dbidstr);
		}

		public void EnsureCacheInvalidationTables(string dbidstr) {
			CommonPMPBaseForAppSlots.EnsureCacheInvalidationTables(dbidstr);
		}

		public string GetInvalidatedCacheModules(bool freshest) {
			return AppCompleteGenericPMP.GetInvalidatedCacheModules(freshest);
		}

		public string GetUpdatedCacheModules(bool freshest) {
			return AppCompleteGenericPMP.GetUpdatedCacheModules(freshest);
		}

		public string GetRecentlyUpdated() {
			return AppCompleteGenericPMP.GetRecentlyUpdated();
		}
		public string GetManifestRowsForCacheModule(int i) {
			return AppCompleteGenericPMP.GetManifestRowsForCacheModule(i);
		}

		/// <summary>
		/// The integer id is passed on as a string with the fixed reason "From UI", and the
		/// manifest is always deleted in DatabaseIdentity.Local_1.
		/// </summary>
		public void DeleteCacheModule(string viewModel, int objectid) {
			PeriodicActionExecuter.DeleteManifest(viewModel,objectid.ToString(),"From UI", DatabaseIdentity.Local_1);
		}
		public void TruncHistory() {
			CommonPMPBaseForAppSlots.TruncHistory();
		}

		public string TruncHistoryStatus() {
			return CommonPMPBaseForAppSlots.TruncHistoryStatus();
		}

		public void RestartMDrivenServer() {
			// Passes a fixed reason string to the restart helper.
			CommonServer.RestartMDrivenServer("Zap button pressed in UI");
		}
		
		public string EvolveAdminDB() {
			return CommonServer.EvolveAdminDB();
		}

		public string RepairEvolveAdminDB() {
			return CommonServer.RepairEvolveAdminDB();
		}

		public void WriteEvolveScript(string ascript) {
			CommonServer.WriteEvolveScript(ascript);
		}

		public string ReadEvolveScript() {
			return CommonServer.ReadEvolveScript();
		}

		/// <summary>
		/// Puts each validation message on its own line; an empty list yields an empty string.
		/// </summary>
		public string ValidateDB(string slot) {
			var list = CommonServer.ValidateDB(slot);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach( var item in list ) {
				sb.AppendLine(item);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Ends each entry with an HTML break, so the result suits display in a page rather than
		/// plain text.
		/// </summary>
		public string ColumnFieldConsistencyCheck(string slot) {
			var list = CommonServer.ColumnFieldConsistencyCheck(slot);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach( var item in list ) {
				sb.AppendLine(item + "<br/>");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Does nothing when the application or its current version is null. Otherwise it loads the
		/// model layer from that version's modlr file and the application's ServerMode, derives the
		/// server-side job definitions from it and replaces them in Local_1.
		/// </summary>
		public void RefreshSSJobs(ACApplication app) {
			if( app != null && app.CurrentVersion != null) {
				var model = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(app.CurrentVersion.ModlrFile, "", app.ServerMode);
				var listOfSSJobs = Eco.Modlr.ModelEditor.NoUI.ModlrLogicNoUI.CreateListOfServerSideJobDefinition(model);
				CommonServer.UpdateServerSideJobsInternal(DatabaseIdentity.Local_1, listOfSSJobs);
			}
		}
		public void SubmitUploadedModelAsNewVersion(ACApplication aCApplication) {
			// Submits the uploaded model as the current user, then clears the uploaded file from
			// the application object.
			CommonServer.SubmitNewModel(aCApplication.ModlrFileToCreateVersionFrom, DatabaseIdentity.Local_1, true, Eco.Ocl.Support.EcoEnvironment.UserName as string, "","");
			aCApplication.ModlrFileToCreateVersionFrom = null;
		}

		/// <summary>
		/// Scans sync blocks of slot "A0" found from the parsed time and lists every deleted object
		/// as ClassId!Key with its block time. For a block with deletes it also shows the first
		/// non-deleted change, or notes that there was none. lasttime ends as the time of the last
		/// block scanned; if parsing fails it stays DateTime.MinValue and a message is returned. An
		/// empty block list returns an empty string.
		/// </summary>
		public string FindSyncBlockWithDelete(string aTimeString, out DateTime lasttime, string aLookForId)  {
			lasttime = DateTime.MinValue;
			aLookForId = aLookForId.Trim();
			List<MDrivenSyncBlock> list;
			DateTime time;
			bool foundpkid = false;
			if (DateTime.TryParse(aTimeString,System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time)) {
				var sb = new System.Text.StringBuilder();
				CommonPMPBaseForAppSlots.GetSpecificSyncBlockForDebugByTimeAnd50Block("A0", time, out list);
				bool foundsomedeletes = false;
				foreach (var block in list) {
					bool isOkBlock = false;
					int deletes = 0;
					if (block.CommitBlock != null && block.CommitBlock.Changes != null) {
						foreach (var item in block.CommitBlock.Changes.List) {
							if (item.ExistenceState == ExistenceState.Deleted) {
								// Matches by the key's string form against the trimmed id, so " 42
								// " finds key 42.
								if (aLookForId == item.ObjectId.Key?.ToString()) foundpkid = true;
								var line = item.ObjectId.ClassId.ToString() + "!" + item.ObjectId.Key?.ToString() + " " + block.Time.ToString("yyyy-MM-dd HH:mm:ss.fff");
								sb.AppendLine(line +"</br>");
								deletes++;
								foundsomedeletes = true;
							}
						}
						if (deletes > 0) {
							foreach (var item in block.CommitBlock.Changes.List) {
								// isOkBlock limits the output to the first insert or update in the
								// block.
								if (!isOkBlock && item.ExistenceState != ExistenceState.Deleted) {
									isOkBlock = true;
									sb.AppendLine("One of the updates in the block " + block.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "</br>");
									sb.AppendLine(GetTextRepOfChangeBlock(block, item) + "</br>");
								}
							}
						}
						if (deletes > 0 && !isOkBlock) {
							sb.AppendLine("Zero updates(insert/update) in the block " + block.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "</br>");
							sb.AppendLine("===========</br>");
						}
					}
					lasttime = block.Time;
				}
				// When blocks exist but none deletes anything, the report is replaced by one line
				// that starts with the last block time between '#' signs, e.g. "#2020-01-01
				// 10:00:00.000#Zero Deletes...".
				if (list.Count > 0 && !foundsomedeletes) {
					sb = new System.Text.StringBuilder();
					sb.AppendLine(lasttime.ToString("#yyyy-MM-dd HH:mm:ss.fff") + "#Zero Deletes in all blocks last block:" + lasttime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "</br>");
				}
				else if (foundpkid) {
					var oldsb = sb;
					sb = new System.Text.StringBuilder();
					sb.AppendLine("FOUND IT :" + aLookForId + " " + lasttime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "</br>");
					sb.Append(oldsb.ToString());
				}
				return sb.ToString();
			}
			else {
				return "Could not parse datetime " + aTimeString;
			}
		}

		public string GetSpecificSyncBlockForDebug(string appslot, int id) {
			MDrivenSyncBlock block;
			CommonPMPBaseForAppSlots.GetSpecificSyncBlockForDebug(appslot, id, out block);
			// Returns "<empty>" when the block is missing or has no change set; otherwise "Block:"
			// plus the id, followed by each changed object.
			if (block != null && block.CommitBlock?.Changes != null) {
				string res = "Block:" + id.ToString();
				foreach (var item in block.CommitBlock.Changes.List) {
					res += GetTextRepOfChangeBlock(block, item);
				}
				return res;
			}
			return "<empty>";
		}

		/// <summary>
		/// Renders one object as ClassId-Key and its existence state, then its members. The index i
		/// counts every member slot, including skipped nulls, so MemberId matches the member's
		/// position.
		/// </summary>
		private static string GetTextRepOfChangeBlock(MDrivenSyncBlock block, ObjectContents item) {
			string res = "<br/>" + item.ObjectId.ClassId.ToString() + "-" + item.ObjectId.Key?.ToString() + " " + item.ExistenceState.ToString();
			int i = 0;
			foreach (var member in block.CommitBlock.Changes.GetObjectContents(item.ObjectId).Members) {
				if (member != null && !(member is ObjectContents.NullValue)) {
					string s = "";
					if (member is SingleAssociationEnd) {
						var associationEnd = member as SingleAssociationEnd;
						if (associationEnd.Id != null) {
							s = "Association " + associationEnd.Id.ClassId.ToString() + "-" + associationEnd.Id.Key?.ToString();
						}
						else s = "Association null";
					}
					else s = member.ToString();
					// Long values are cut before HTML-encoding: a 150-character value becomes its
					// first 100 characters plus "...".
					if (s.Length > 100) s = s.Substring(0, 100) + "...";
					res += "<br/> MemberId:" + i.ToString() + " Value:" + System.Net.WebUtility.HtmlEncode(s);
				}
				i++;
			}
			return res;
		}

		public void GetModelFromMaster(string appslot) {
			CommonPMPBaseForAppSlots.GetModelFromMaster(appslot);
		}

		public void UseWindowsAuthentication() {
			CommonServer.UseWindowsAuthentication();
		}

		public void UseFormsAuthentication() {
			CommonServer.UseFormsAuthentication();
		}

	}
}
