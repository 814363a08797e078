/*
 * Runs two background jobs, each on its own thread with its own CopyState field: a full copy
 * through FKSync.SyncAll, and an OFP job that works through the incomplete rows of the SQLite
 * OFPChunks table. The public methods start, cancel, abort and query these jobs and return strings
 * of the form "SEVERITY|message". CopyCheck starts the OFP job, then works out from the targets
 * whether a scheduled copy is due and, if so, starts one. Each job needs its state set to
 * Initializing before its thread starts; the thread sets Active, and the state goes back to Idle
 * when the thread finishes. The worker threads write the state and progress fields, and the
 * caller's thread reads them.
 */
using FK_Common;
using EvviRix.FKCentral;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace FKService {
	public class FKCopy {
		#region Types
		/// <summary>
		/// Lifecycle of one job; Unknown is the zero value and is not handled by any switch below,
		/// so it reaches the internal-error result.
		/// </summary>
		enum CopyState {
			Unknown,
			Idle,
			Initializing,
			WaitingForToken,
			Active,
			CancelPending,
			Reporting
		}
		#endregion Types
		#region Private Variables
		/// <summary>
		/// Worker thread of the full copy; it is replaced on each CopyStart.
		/// </summary>
		Thread threadCopy;
		/// <summary>
		/// Worker thread of the OFP job; it is replaced on each CopyStartOFP.
		/// </summary>
		Thread threadOFP;
		#endregion Private Variables
		#region Private Methods
		#region Copy...
		/// <summary>
		/// Maps a job state to a result string; for any working state it calls Thread.Abort on the
		/// job's thread, then waits for it, and reports a warning if the thread is still alive
		/// afterwards.
		/// </summary>
		String CopyAbort(Thread thisThread, CopyState enumCopyState) {
			switch (enumCopyState) {
				case CopyState.Idle:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_1;
				case CopyState.Initializing:
				case CopyState.WaitingForToken:
				case CopyState.Active:
				case CopyState.CancelPending:
					// The state claims work but there is no live thread to abort, so this is
					// reported as an error instead of calling Abort on nothing.
					if ((thisThread == null) || !thisThread.IsAlive) {
						return EvviRix.FKLogging.SEVERITY.Error + "|INTERNAL ERROR - Copy State " + enumCopyState + " but the thread was not active.";
					}
					thisThread.Abort();
					// The wait is bounded to 30 seconds, so the caller blocks at most that long.
					thisThread.Join(30000);
					return thisThread.IsAlive ?
						EvviRix.FKLogging.SEVERITY.Warning + "|" + Strings.FKCopy_2 :
						EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_3;
				case CopyState.Reporting:
					enumCopyState = CopyState.Idle;
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_6;
			}
			// Reached for Unknown or any value outside the enum; the state is printed as its
			// number.
			return EvviRix.FKLogging.SEVERITY.Error + "|INTERNAL ERROR - Copy State " + (int)enumCopyState;
		}
		public String CopyAbort() {
			return this.CopyAbort(this.threadCopy, this.gCopyState);
		}
		public String CopyAbortOFP() {
			return this.CopyAbort(this.threadOFP, this.gOFPState);
		}
		/// <summary>
		/// Cooperative cancel: it only moves the state to CancelPending and does not touch the
		/// thread; for the full copy, CopyProgress then returns true on its next callback.
		/// </summary>
		String CopyCancel(Thread thisThread, ref CopyState enumCopyState) {
			switch (enumCopyState) {
				case CopyState.Idle:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_1;
				case CopyState.Initializing:
				case CopyState.WaitingForToken:
				case CopyState.Active:
					// The state is passed by ref, so this writes straight into gCopyState or
					// gOFPState.
					enumCopyState = CopyState.CancelPending;
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_9;
				case CopyState.CancelPending:
					// A second cancel while one is already pending is reported as an error.
					return EvviRix.FKLogging.SEVERITY.Error + "|" + Strings.FKCopy_10;
				case CopyState.Reporting:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_6;
			}
			return EvviRix.FKLogging.SEVERITY.Error + "|INTERNAL ERROR - Copy State " + (int)enumCopyState;
		}
		public String CopyCancel() {
			return this.CopyCancel(this.threadCopy, ref this.gCopyState);
		}
		public String CopyCancelOFP() {
			return this.CopyCancel(this.threadOFP, ref this.gOFPState);
		}
		/// <summary>
		/// Periodic entry point: it (re)starts the OFP job, reports status if a full copy is
		/// running, and otherwise ORs together the update types needed by the eligible targets and
		/// starts a copy with them.
		/// </summary>
		public String CopyCheck() {
			try {
				// A failure or an already-running OFP job must not stop the scheduled-copy check,
				// so any exception here is discarded.
				this.CopyStartOFP();
			} catch {
			}
			#region Check thread
			if ((this.gCopyState != CopyState.Idle)
					&& (this.threadCopy != null)
					&& this.threadCopy.IsAlive) {
				return this.CopyStatus();
			}
			#endregion Check thread
			#region Compute needstype
			EvviRix.FKTarget[] xTargets;
			if (!EvviRix.FKTargets.GetTargets(out xTargets)) {
				return EvviRix.FKLogging.SEVERITY.Error + "|" + Strings.FKCopy_13 + EvviRix.FKTargets.gsErrorMessage;
			}
			// Flags accumulate across all targets with bitwise OR; zero means no copy is needed.
			EvviRix.TypeOfUpdate iSchedule = 0;
			foreach (EvviRix.FKTarget xTarget in xTargets) {
				// A target is skipped when IsOptionSet is true for the combined mask of the three
				// options.
				if (xTarget.IsOptionSet(EvviRix.FKTargets.TARGET_OPTIONS.DISABLE_SCHEDULED_COPY
						| EvviRix.FKTargets.TARGET_OPTIONS.DISABLE_OFP
						| EvviRix.FKTargets.TARGET_OPTIONS.DEMAND_COPY_ONLY)) {
					continue;
				}

				// Any other NeedsInitialCopy value adds nothing for this target.
				switch (xTarget.NeedsInitialCopy) {
					// The target needs initial copy.
					case EvviRix.NEEDS_INITIAL_COPY.ALWAYS_COPY:
						iSchedule |= EvviRix.TypeOfUpdate.Initial;
						break;
					// The target doesn't need initial copy since the file has already copies to it.
					case EvviRix.NEEDS_INITIAL_COPY.NEVER_COPY:
						iSchedule |= EvviRix.TypeOfUpdate.Recurring;
						break;
					case EvviRix.NEEDS_INITIAL_COPY.ALWAYS_COPY_SINCE_SCHEDULED:
						iSchedule |= EvviRix.TypeOfUpdate.Initial | EvviRix.TypeOfUpdate.Recurring;
						break;
				}
				// NextCopy only counts when it is after 2 Jan 2000, so default dates are ignored.
				// Example: a NEVER_COPY target gives Recurring; if its NextCopy was an hour ago
				// and the hour is valid, the flags become Initial|Recurring.
				if ((iSchedule != (EvviRix.TypeOfUpdate.Initial | EvviRix.TypeOfUpdate.Recurring))
						&& (xTarget.NextCopy > new DateTime(2000, 1, 2))
						&& (xTarget.NextCopy <= DateTime.Now)
						&& xTarget.IsHourValidForRecurringVerification(DateTime.Now)) {
					// The copy is due now, and in an hour in which it can be done.
					iSchedule |= EvviRix.TypeOfUpdate.Initial | EvviRix.TypeOfUpdate.Recurring;
				}
			}
			if (iSchedule != 0) {
				// CopyStart aborts any current full copy before it starts the new one.
				return this.CopyStart(iSchedule);
			}
			return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_14;
			#endregion Compute needstype
		}
		/// <summary>
		/// Works through the OFP queue in passes. Each pass reloads the targets, reads the
		/// incomplete chunk rows ordered by target, and for each row loads its details, obtains a
		/// central token when the target asks for one, saves the chunk to the target, records the
		/// result in Targets and deletes completed rows. Another pass runs only if some chunk
		/// succeeded.
		/// </summary>
		void CopyOFPThread(System.Data.SQLite.SQLiteConnection dbLite, String sThread) {
			EvviRix.FKCentral.FKCentral xClientRequest = null;
			DateTime xTimeExpires = DateTime.MinValue;
			System.Data.SQLite.SQLiteDataReader xReader = null;
			// It starts true so the first pass runs; each pass clears it, and only a successful
			// save sets it again.
			bool bOneLoopOnly = true;
			// Zero means no token target has been handled yet.
			int iLastTargetUsed = 0;
			String sClientProcess = "";
			String sName = "";
			String sQuery = "";

			try {
				xClientRequest = new EvviRix.FKCentral.FKCentral();
				xClientRequest.Url = EvviRix.FKEnterprise.gsFKCentralUrl;
			} catch {
				// With no client, no token can be granted, so every REQUEST_TOKEN target is
				// treated as denied below.
				xClientRequest = null;
			}
			while (bOneLoopOnly) {
				// Loop continously doing file-ordered processing until there are no more requests to do.

				EvviRix.FKTarget[] axTargets = new EvviRix.FKTarget[0];
				String sTargetIDs = "";
				int ii;

				bOneLoopOnly = false; // Partial solution to avoid infinite loops.
				EvviRix.FKSync.IdleCheck();

				//*** Build target list.
				// dbLite is open, so set up xTargets using it.
				try {
					if (!EvviRix.FKTargets.GetTargets(out axTargets, dbLite, true)) {
						EvviRix.FKLogging.FKLog("CopyOFP", sThread + Strings.FKCopy_16 + EvviRix.FKTargets.gsErrorMessage,
							EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP);
						break; // It failed, don't attempt to do more.
					}
					if (axTargets.Length == 0) {
						break;
					}
					// The first target's ID is added without the DISABLE_OFP test; later ones are
					// added only if the option is clear. Example: IDs 3, 5, 7 with 5 disabled give
					// "3,7".
					sTargetIDs = axTargets[0].TargetID.ToString();
					for (ii = 1; ii < axTargets.Length; ii++) {
						if (!axTargets[ii].IsOptionSet(EvviRix.FKTargets.TARGET_OPTIONS.DISABLE_OFP)) {
							sTargetIDs += "," + axTargets[ii].TargetID;
						}
					}
				}
				catch {
					break;
				}

				// Only the transaction ID and target ID are read here; the rest of each row is
				// loaded just before it is processed.
				List<FKWorker.TransactionData> xRows = new List<FKWorker.TransactionData>();
				// Ordering by TargetID groups each target's chunks, so a token is requested once
				// per run of one target.
				sQuery = "SELECT TransactionID, TargetID FROM OFPChunks WHERE IsComplete=0"
					+ " and TargetID IN (" + sTargetIDs + ")"
					+ " ORDER BY TargetID, TransactionID";
				using (var xQuery = new System.Data.SQLite.SQLiteCommand(sQuery, dbLite)) {
					try {
						xReader = xQuery.ExecuteReader();
						while (xReader.Read()) {
							FKWorker.TransactionData xTransaction = new FKWorker.TransactionData();
							xTransaction.TransactionID = xReader.GetInt32(0);
							xTransaction.Target.TargetID = xReader.GetInt32(1);
							xRows.Add(xTransaction);
						}
						xReader.Close();
						xReader = null;
					}
					catch (Exception xE) {
						if (xReader != null && !xReader.IsClosed) {
							xReader.Close();
						}
						EvviRix.FKLogging.FKLog("CopyOFP", sThread + xE.ToString(),
							EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP, dbLite);
						// A read error ends all processing for this call, not just this pass.
						break;
					}
				}
				if (xRows.Count == 0) {
					break; // Nothing to do!
				}

				for (int pos = 0; pos < xRows.Count; pos++) {
					String sResult;
					FKWorker.TransactionData xTransaction = xRows[pos];

					// Zero marks a row that an earlier denial or failure on the same target has
					// set aside.
					if (xTransaction.TransactionID == 0) {
						continue;
					}
					// This becomes true only if the block below runs to its end; rows that are not
					// prepared skip the save and go straight to recording.
					bool bPrepared = false;
					#region Get the rest of the values and sanity check them.
					try {
						// The do-while(false) lets each break leave the preparation early with the
						// transaction's flags already set.
						do {
							EvviRix.FKSync.IdleCheck();

							var sSelect = "SELECT * FROM OFPChunks WHERE TransactionID=" + xTransaction.TransactionID;
							using (var xQuery = new System.Data.SQLite.SQLiteCommand(sSelect, dbLite)) {
								try {
									xReader = xQuery.ExecuteReader();
									// A missing row is turned into an exception so the handler
									// marks the transaction complete, which later deletes it from
									// the queue.
									if (!xReader.Read() || !xReader.HasRows) {
										throw new Exception("SELECT failed for TransactionID " + xTransaction.TransactionID);
									}
								}
								catch (Exception xE) {
									if (xReader != null && !xReader.IsClosed) {
										xReader.Close();
									}
									xTransaction.IsComplete = true;
									FKWorker.FKRealError(xE, "SELECT " + sSelect, ref xTransaction);
									EvviRix.FKLogging.FKLog("CopyOFP", sThread + xTransaction.ErrorMessage,
										EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP);
									break;
								}
								xTransaction.UserInfo = new EvviRix.UserInfo((String)xReader["SID"]);
								xTransaction.sFilename = (String)xReader["SourceChunk"];
								xTransaction.sSourceFilename = (String)xReader["SourceFile"];
								xTransaction.CompressedSize = xReader.GetInt64(xReader.GetOrdinal("CompressedSize"));
								xTransaction.UncompressedSize = xReader.GetInt64(xReader.GetOrdinal("UncompressedSize"));

								xReader.Close();
								xReader = null;
								// The placeholder target, which holds only the ID, is replaced by
								// the loaded target with that ID, or by null if none matches.
								int iTargetID = xTransaction.Target.TargetID;
								xTransaction.Target = null;
								for (int iTarget = 0; iTarget < axTargets.Length; iTarget++) {
									if (axTargets[iTarget].TargetID == iTargetID) {
										xTransaction.Target = axTargets[iTarget];
										break;
									}
								}
								FileInfo thisFile = new FileInfo(xTransaction.sSourceFilename);
								// A chunk whose source file no longer exists is marked complete
								// and successful, so it is recorded as good and removed from the
								// queue.
								if ((xTransaction.Target == null) || !thisFile.Exists) {
									xTransaction.IsComplete = true;
									xTransaction.IsSuccessful = true; // Fake it.
									break;
								}
								// Set the security per the existing file (which is also the source file) ACL.
								if (xTransaction.Target.IsOptionClear(EvviRix.FKTargets.TARGET_OPTIONS.INHERIT_ACL_FROM_GOOD)) {
									try { EvviRix.FKSync.FKBuildDirectorySD(thisFile.GetAccessControl(AccessControlSections.All), out xTransaction.xDirectorySD); } catch (PlatformNotSupportedException) { } // Mono keeps no file security
								}
							}
							xTransaction.fkFile = new EvviRix.FKFilename(xTransaction.sFilename);
							xTransaction.VerName = xTransaction.fkFile.Name;
							// Only real patch or baseline chunks are accepted; marker files and
							// any other name throw, and the handler marks them complete with an
							// error.
							if (xTransaction.fkFile.IsPatchFile
									&& !xTransaction.fkFile.IsOFPPatchMarker) {
								xTransaction.enumRequestType = FKRequests.FKREQUEST_TYPE.OFPPATCH;
							}
							else if (xTransaction.fkFile.IsOFPBaseline
									&& !xTransaction.fkFile.IsOFPBaselineMarker) {
								xTransaction.enumRequestType = FKRequests.FKREQUEST_TYPE.OFPBASE;
							}
							else {
								throw new Exception(Strings.FKCopy_29 + xTransaction.sFilename);
							}
							// sName is the request type's name; it is what the token requests and
							// token releases send.
							sName = xTransaction.enumRequestType.ToString();
							FKWorker.SetTargetNames(ref xTransaction, xTransaction.sFilename);
							bPrepared = true;
						} while (false);
					}
					catch (Exception xE) {
						if (xReader != null && !xReader.IsClosed) {
							xReader.Close();
							xReader = null;
						}
						xTransaction.IsComplete = true;
						FKWorker.FKRealError(xE, "process transaction", ref xTransaction);
						EvviRix.FKLogging.FKLog("CopyOFP", sThread + xTransaction.ErrorMessage,
							EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP, dbLite);
					}
					finally {
						if (xReader != null && !xReader.IsClosed) {
							xReader.Close();
							xReader = null;
						}
					}
					#endregion Get the rest of the values and sanity check them.

					int ix;
					FKWorker.TransactionData xTry;

					if (bPrepared) {
						#region Obtain the token.
						try {
							// A token is requested only when the target changes and that target
							// has REQUEST_TOKEN set; later chunks of the same target reuse the
							// token.
							if ((xTransaction.Target.TargetID != iLastTargetUsed)
									&& xTransaction.Target.IsOptionSet(EvviRix.FKTargets.TARGET_OPTIONS.REQUEST_TOKEN)) {
								// Before a new request, a token still held for the previous target
								// is released.
								if ((iLastTargetUsed != 0) && (sClientProcess.Length > 0) && (xClientRequest != null)) {
									try {
										xClientRequest.FinishedCopy(System.Environment.MachineName, EvviRix.FKEnterprise.gsClientVersion, sName, sClientProcess);
										EvviRix.FKLogging.FKLog("CopyOFP", "Token for " + sName + " on " + sClientProcess + " was released.",
											EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
									}
									catch {
									}
								}
								iLastTargetUsed = xTransaction.Target.TargetID;
								xTimeExpires = DateTime.MinValue;
								int iSecsValid = 0;
								// RequestCopy's result, as the debug text shows: below 0 means
								// outside the copy window, above 0 means denied with a wait in
								// seconds, 0 means granted for iSecsValid seconds; -1 stays when
								// there is no client.
								int iRetry = -1;
								try {
									if (xClientRequest != null) {
										sClientProcess = xTransaction.Target.Name;
										iRetry = xClientRequest.RequestCopy(System.Environment.MachineName, EvviRix.FKEnterprise.gsClientVersion, sName, sClientProcess, ref iSecsValid);
										if (EvviRix.FKLogging.DebugMessages()) {
											String sRetry;
											if (iRetry < 0)
												sRetry = "Outside of copy window - do not copy";
											else if (iRetry > 0)
												sRetry = "Token denied - could wait " + iRetry + " seconds and try again";
											else
												sRetry = "Token granted and is valid for "
													+ iSecsValid + " seconds (until "
													+ EvviRix.FKFilename.PrettyTimestamp(DateTime.Now.AddSeconds(iSecsValid)) + ")";
											EvviRix.FKLogging.FKLog("CopyOFP",
												"Token from FKEA for " + sName + " on " + xTransaction.Target.Name + ": " + iRetry + " = " + sRetry,
												EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
										}
										if (iRetry == 0) {
											// Only a grant sets an expiry; any other outcome
											// leaves MinValue, which the check below treats as
											// denied.
											xTimeExpires = DateTime.Now.AddSeconds(iSecsValid);
										}
									}
								}
								catch (Exception E) {
									EvviRix.FKLogging.FKLog("CopyOFP",
										"Token for " + sName + " on " + xTransaction.Target.Name + " could not be obtained: " + E.ToString(),
										EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
								}
								// Denied or already expired: each later row of this target is set
								// to TransactionID 0, and a granted-but-expired token is released.
								// The continue skips recording and deletion, so the current row
								// stays queued.
								if (xTimeExpires < DateTime.Now) {
									EvviRix.FKLogging.FKLog("CopyOFP",
										"Token for " + sName + " on " + sClientProcess + " was denied or has expired - quit.",
										EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
									// Lacking token, send this and all lined-up request for the
									// target back.
									for (ix = pos + 1; ix < xRows.Count; ix++) {
										xTry = xRows[ix];
										if (xTry.Target.TargetID == iLastTargetUsed) {
											xTry.TransactionID = 0; // Skip this.
										}
									}
									if (xTimeExpires != DateTime.MinValue) {
										xTimeExpires = DateTime.MinValue;
										try {
											xClientRequest.FinishedCopy(System.Environment.MachineName, EvviRix.FKEnterprise.gsClientVersion, sName, sClientProcess);
											EvviRix.FKLogging.FKLog("CopyOFP", "Token for " + sName + " on " + sClientProcess + " was released.",
												EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
											iLastTargetUsed = 0;
										}
										catch {
										}
									}
									continue;
								}
							}
							xTransaction.TransactionState = FKWorker.TRANSACTION_STATE.Disconnected;

							EvviRix.FKLogging.FKLog("CopyOFP", sThread + "Starting OFP transaction ID " + xTransaction.TransactionID
								+ " on chunk " + xTransaction.fkFile.ChunkNumber + " of " + xTransaction.fkFile.Chunks,
								EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.OFP);
							// Do work.
							Int64 iCompressedSizePrevThread = xTransaction.CompressedSize;
							FKWorker.FKSaveToTarget(ref xTransaction, false, dbLite);
							xTransaction.CompressedSize = iCompressedSizePrevThread;
							if (xTransaction.IsSuccessful) {
								bOneLoopOnly = true; // (Partial solution to avoid infinite loops.)
							}
						}
						catch (Exception xE) {
							// A thrown save still counts as complete, so the failure is recorded
							// and the row is deleted.
							xTransaction.IsComplete = true; // Record it as an error in the database.
							FKWorker.FKRealError(xE, "process request", ref xTransaction);
						}
						#endregion Obtain the token.
					}

					#region Mark it complete or update the server.
					try {
						// The error text becomes one line: carriage returns are removed, the text
						// is trimmed, and newlines become "; ". Example: "a\r\nb\n" gives "a; b".
						sResult = xTransaction.ErrorMessage.Replace("\r", "").Trim().Replace("\n", "; ");
						if (sResult.Length > 0) {
							EvviRix.FKLogging.FKLog("CopyOFP", sResult,
								xTransaction.IsSuccessful ? EvviRix.FKLogging.SEVERITY.Information : EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP);
						}
						String sCompleted = EvviRix.FKSQLite.DateTimeString(DateTime.Now, 3);

						// An incomplete transaction stays in OFPChunks with its error code,
						// message and time, for a later pass or run.
						if (!xTransaction.IsComplete) {
							// Not complete => it's in the queue and needs the message reset.
							xTransaction.StartTime = DateTime.Now;
							sQuery = "UPDATE OFPChunks SET CompletionTime='" + sCompleted + "'"
								+ ", IsComplete=0, ErrorCode=" + xTransaction.ErrorCode
								+ ", ErrorMessage=@ErrorMessage"
								+ " WHERE TransactionID=" + xTransaction.TransactionID;
							using (var xQuery = new System.Data.SQLite.SQLiteCommand(sQuery, dbLite)) {
								xQuery.Parameters.AddWithValue("@ErrorMessage", sResult);
								EvviRix.FKSQLite.FKExecuteNonQuery(xQuery);
							}
						}

						int iTargetID = xTransaction.Target.TargetID;
						// On success, the target's last-good data is updated and its retry delay
						// goes back to 0.
						if (xTransaction.IsComplete && xTransaction.IsSuccessful) {
							sQuery = "UPDATE Targets SET LastGoodTime = '" + sCompleted + "'"
								+ ", LastGoodFile=@LastGoodFile"
								+ ", MinToNextRetry=0"
								+ ", TransactionID=" + xTransaction.TransactionID
								+ " WHERE TargetID=" + iTargetID;
							using (var xQuery = new System.Data.SQLite.SQLiteCommand(sQuery, dbLite)) {
								xQuery.Parameters.AddWithValue("@LastGoodFile", xTransaction.sFullTargetname);
								EvviRix.FKSQLite.FKExecuteNonQuery(xQuery);
							}
						}
						else {
							// Runs for every outcome that is not a completed success, including
							// rows left incomplete. The retry value is incremented and capped at
							// 5: a stored 4 becomes 5, and a stored 5 stays 5.
							sQuery = "SELECT MinToNextRetry + 1 FROM Targets WHERE TargetID=" + iTargetID + ";";
							long iNewLength;
							using (var xQuery = new System.Data.SQLite.SQLiteCommand(sQuery, dbLite)) {
								// One command object is reused: it first reads the current retry
								// value, then gets the UPDATE text and parameters.
								xQuery.CommandText = sQuery;
								iNewLength = Math.Min((long)xQuery.ExecuteScalar(), 5L);
								sQuery = " UPDATE Targets SET LastFailedTime='" + sCompleted + "'"
									+ ", LastFailedFile=@LastFailedFile"
									+ ", MinToNextRetry=" + iNewLength
									+ ", LastErrorCode=" + xTransaction.ErrorCode
									+ ", TransactionID=" + xTransaction.TransactionID;
								xQuery.Parameters.AddWithValue("@LastFailedFile", xTransaction.sFullTargetname);
								// LastErrorMessage is written only when there is text, so an empty
								// result keeps the previous message.
								if (sResult.Length > 0) {
									sQuery += ", LastErrorMessage=@LastErrorMessage";
									xQuery.Parameters.AddWithValue("@LastErrorMessage", sResult);
								}
								sQuery += " WHERE TargetID=" + iTargetID + ";";
								xQuery.CommandText = sQuery;
								EvviRix.FKSQLite.FKExecuteNonQuery(xQuery);
							}
							// Since we're moving to a different target for a while and
							// this one's not working, erase any transactions from this
							// target that might already be outstanding in this thread so
							// they can be dealt with after this target's retry timeout has
							// expired.
							for (ix = pos + 1; ix < xRows.Count; ix++) {
								xTry = xRows[ix];
								if (xTry.Target.TargetID == xTransaction.Target.TargetID) {
									xTry.TransactionID = 0; // Skip this.
								}
							}
						}
					}
					catch (Exception xE) {
						FKWorker.FKRealError(xE, "update transaction", ref xTransaction);
						EvviRix.FKLogging.FKLog("CopyOFP", sThread + xTransaction.ErrorMessage,
							EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.OFP, dbLite);
					}
					#endregion Mark it complete or update the server.

					// Deletion matches TargetID and SourceChunk rather than TransactionID, so
					// every queued row of that chunk for that target is removed.
					if (xTransaction.IsComplete) {
						// Only remove it from the queue if it is complete.
						sQuery = "DELETE FROM OFPChunks WHERE TargetID=" + xTransaction.Target.TargetID
							+ " AND SourceChunk=@SourceChunk;";
						using (var xQuery = new System.Data.SQLite.SQLiteCommand(sQuery, dbLite)) {
							xQuery.Parameters.AddWithValue("@SourceChunk", xTransaction.sFilename);
							EvviRix.FKSQLite.FKExecuteNonQuery(xQuery);
						}
					}
				}
			}
			// Releases a token still held when processing ends, then disposes the client.
			if (xClientRequest != null) {
				if (xTimeExpires != DateTime.MinValue) {
					xTimeExpires = DateTime.MinValue;
					try {
						xClientRequest.FinishedCopy(System.Environment.MachineName, EvviRix.FKEnterprise.gsClientVersion, sName, sClientProcess);
						EvviRix.FKLogging.FKLog("CopyOFP", "Token for " + sName + " on " + sClientProcess + " was released.",
							EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
					}
					catch {
					}
				}
				xClientRequest.Dispose();
				xClientRequest = null;
			}
		}
		/// <summary>
		/// Progress callback for SyncAll: it stores the latest progress and returns true whenever
		/// the full copy's state is anything but Active, such as after CopyCancel sets
		/// CancelPending.
		/// </summary>
		bool CopyProgress(EvviRix.FKSync.CopyProgress xCopyProgress) {
			this.gxCopyProgress = xCopyProgress;

			return (this.gCopyState != CopyState.Active);
		}
		/// <summary>
		/// On-demand report of the sync table; the success message includes the number of reported
		/// operations.
		/// </summary>
		public String CopyReport() {
			String sMessage;
			int iReportCount;

			#region Copy sync table to server
			if (EvviRix.FKSync.SyncReport(out iReportCount, out sMessage)) {
				return EvviRix.FKLogging.SEVERITY.Information + "|" + String.Format(Strings.FKCopy_94, iReportCount.ToString());
			}
			#endregion Copy sync table to server

			return EvviRix.FKLogging.SEVERITY.Error + "|" + Strings.FKCopy_96 + sMessage;
		}
		/// <summary>
		/// Starts a full copy on a new background thread, aborting any current one first; if the
		/// old thread is still alive after that, it refuses.
		/// </summary>
		public String CopyStart(EvviRix.TypeOfUpdate iSchedule) {
			this.CopyAbort();
			if ((this.gCopyState != CopyState.Idle) && (this.threadCopy != null) && this.threadCopy.IsAlive) {
				return EvviRix.FKLogging.SEVERITY.Error + "|" + Strings.FKCopy_97;
			}
			// This must be set before the thread starts, because StartCopy quits at once unless it
			// sees Initializing.
			this.gCopyState = CopyState.Initializing;

			// The schedule is handed to the thread through the shared progress object, which
			// StartCopy reads.
			this.gxCopyProgress.Schedule = iSchedule;
			try {
				// IMPORTANT ASSUMPTION the state of the thread is idle now.
				this.threadCopy = new Thread(new ThreadStart(StartCopy));
				this.threadCopy.Priority = ThreadPriority.BelowNormal;
				this.threadCopy.IsBackground = true;
				// start the thread
				this.threadCopy.Start();
			}
			catch (Exception E) {
				return EvviRix.FKLogging.SEVERITY.Warning + "|" + Strings.FKCopy_98 + E.Message;
			}

			return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_99;
		}
		/// <summary>
		/// Starts the OFP job unless it is already running; unlike CopyStart, it never aborts a
		/// running job.
		/// </summary>
		public String CopyStartOFP() {
			if ((this.gOFPState != CopyState.Idle) && (this.threadOFP != null) && this.threadOFP.IsAlive) {
				return EvviRix.FKLogging.SEVERITY.Error + "|" + Strings.FKCopy_100;
			}
			this.gOFPState = CopyState.Initializing;

			try {
				// IMPORTANT ASSUMPTION the state of the thread is idle now.
				this.threadOFP = new Thread(new ThreadStart(StartOFPCopy));
				this.threadOFP.Priority = ThreadPriority.BelowNormal;
				this.threadOFP.IsBackground = true;
				// start the thread
				this.threadOFP.Start();
			}
			catch (Exception E) {
				return EvviRix.FKLogging.SEVERITY.Warning + "|" + Strings.FKCopy_101 + E.Message;
			}

			return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_102;
		}
		/// <summary>
		/// Maps a job state to a status string; Active includes the full copy's progress counters.
		/// </summary>
		String CopyStatus(CopyState enumCopyState) {
			String sMessage;
			switch (enumCopyState) {
				case CopyState.Idle:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_1;
				case CopyState.Initializing:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_104;
				case CopyState.WaitingForToken:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_105;
				case CopyState.Active:
					// The comparison is by value, so an OFP status query also shows the full
					// copy's counters when both jobs are Active; otherwise it returns the same
					// text as CopyStartOFP's already-running error.
					if (enumCopyState.Equals(this.gCopyState)) {
						// The counters are cast to UInt32 and formatted with "N0", which adds
						// group separators with no decimals, e.g. 1234567 gives "1,234,567" in an
						// English culture.
						sMessage = "|" + String.Format(Strings.FKCopy_106,
							((UInt32)this.gxCopyProgress.iTotalFiles).ToString("N0"),
							((UInt32)this.gxCopyProgress.iFilesDone).ToString("N0"),
							((UInt32)this.gxCopyProgress.iUncompressedBytes).ToString("N0"),
							((UInt32)this.gxCopyProgress.iBytesSent).ToString("N0"));
						return EvviRix.FKLogging.SEVERITY.Information + sMessage;
					}
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_100;
				case CopyState.CancelPending:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_108;
				case CopyState.Reporting:
					return EvviRix.FKLogging.SEVERITY.Information + "|" + Strings.FKCopy_6;
			}
			return EvviRix.FKLogging.SEVERITY.Error + "|INTERNAL ERROR - Copy State " + (int)enumCopyState;
		}
		public String CopyStatus() {
			return this.CopyStatus(this.gCopyState);
		}
		public String CopyStatusOFP() {
			return this.CopyStatus(this.gOFPState);
		}
		/// <summary>
		/// Callback used while the file list is built: it records the list size and the current
		/// file, then returns the same stop signal as CopyProgress.
		/// </summary>
		bool ListProgress(EvviRix.FKBuildFileListParameters xParameters) {
			this.gxCopyProgress.iTotalFiles = xParameters.gaFiles.Count;
			this.gxCopyProgress.gsCurrentFile = xParameters.gsCurrentFile;
			return this.CopyProgress(this.gxCopyProgress);
		}
		/// <summary>
		/// Body of the full-copy thread: it enables backup, restore, security and take-ownership
		/// privileges, runs SyncAll with the stored schedule, then reports the sync table, and
		/// always ends in Idle.
		/// </summary>
		void StartCopy() {
			#region Prepare
			var sThreadInfo = "[" + FKService.GetCurrentProcessId() + ":" + FKService.GetCurrentThreadId() + "]";
			EvviRix.FKSyncFilesProgress xProgressCallback = new EvviRix.FKSyncFilesProgress(CopyProgress);
			EvviRix.FKSyncListProgress xBuildListCallback = new EvviRix.FKSyncListProgress(this.ListProgress);

			Boolean bOK;
			// Each call overwrites bOK, and its value is never read, so a privilege that fails to
			// enable does not stop the copy.
			EvviRix.Privilege.FKEnableProcessPrivilege("SeBackupPrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeRestorePrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeSecurityPrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeTakeOwnershipPrivilege", out bOK);
			#endregion Prepare

			// Copy
			if (this.gCopyState != CopyState.Initializing) {
				// This is a fluke - almost certainly the thread started, finished immediately, and so caused the state to be idle before this code fetched the state.
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_118 + (int)this.gCopyState,
					EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				return;
			}
			try {
				this.gCopyState = CopyState.Active;
				String sSyncResult;

				bool bSuccess = EvviRix.FKSync.SyncAll(xBuildListCallback, xProgressCallback,
					null, null, this.gxCopyProgress.Schedule, false, out sSyncResult);
				if (!bSuccess) {
					EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_120 + sSyncResult,
						EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				}
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_122,
					EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
			}
			catch (System.Threading.ThreadAbortException) {
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_124,
					EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				// ResetAbort cancels the abort, so the thread goes on to the report step instead
				// of ending here.
				Thread.ResetAbort();
			}
			catch {
			}
			#region Copy sync table to server
			// In Reporting, CopyAbort and CopyCancel only return a message, so the report step is
			// not interrupted through them.
			this.gCopyState = CopyState.Reporting;
			try {
				String sMessage;
				int iReportCount;
				if (!EvviRix.FKSync.SyncReport(out iReportCount, out sMessage)) {
					EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_126 + sMessage,
						EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				}
				// This is logged even when SyncReport has just failed.
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + "The Copy Report successfully reported " + iReportCount + " operations.",
					EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
			}
			catch (System.Threading.ThreadAbortException) {
				// Without ResetAbort, the abort continues after this handler, but the finally
				// still sets Idle first.
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_131,
					EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
			}
			catch {
			}
			finally {
				// Idle is set on every way out, so the next CopyStart or CopyCheck sees the job as
				// finished.
				this.gCopyState = CopyState.Idle;
				EvviRix.FKLogging.FKLog("CopyThread", sThreadInfo + Strings.FKCopy_133,
					EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy);
			}
			#endregion Copy sync table to server
		}
		/// <summary>
		/// Body of the OFP thread: it checks for Initializing, enables the same privileges, opens
		/// the SQLite connection, runs CopyOFPThread and closes the connection, then sets Idle.
		/// </summary>
		void StartOFPCopy() {
			var sThreadInfo = "[" + FKService.GetCurrentProcessId() + ":" + FKService.GetCurrentThreadId() + "]";
			System.Data.SQLite.SQLiteConnection dbLite = null;

			#region Copy
			if (this.gOFPState != CopyState.Initializing) {
				// This is a fluke - almost certainly the thread started, finished immediately, and
				// so caused the state to be idle before this code fetched the state.
				EvviRix.FKLogging.FKLog("CopyOFP", sThreadInfo + Strings.FKCopy_135 + (int)this.gOFPState,
					EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				return;
			}

			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			Boolean bOK;
			EvviRix.Privilege.FKEnableProcessPrivilege("SeBackupPrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeRestorePrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeSecurityPrivilege", out bOK);
			EvviRix.Privilege.FKEnableProcessPrivilege("SeTakeOwnershipPrivilege", out bOK);
			try {
				this.gOFPState = CopyState.Active;
				dbLite = EvviRix.FKSQLite.FKOpen();
				this.CopyOFPThread(dbLite, sThreadInfo);
				EvviRix.FKLogging.FKLog("CopyOFP", sThreadInfo + Strings.FKCopy_138,
					EvviRix.FKLogging.SEVERITY.Information, EvviRix.FKLogging.CATEGORY.Copy, dbLite);
			}
			catch (System.Threading.ThreadAbortException) {
				EvviRix.FKLogging.FKLog("CopyOFP", sThreadInfo + Strings.FKCopy_140,
					EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Copy);
				// With the abort cancelled and other exceptions discarded, control always reaches
				// the reset to Idle below.
				Thread.ResetAbort();
			}
			catch {
			}
			finally {
				// The connection is closed here whether CopyOFPThread returned or threw.
				if (dbLite != null) {
					dbLite.Close();
				}
			}
			#endregion Copy

			this.gOFPState = CopyState.Idle;
		}

		#endregion Copy...
		#endregion Private Methods
		#region Private Properties
		/// <summary>
		/// Full-copy state: callers set Initializing or CancelPending, and the worker thread sets
		/// Active, Reporting and Idle.
		/// </summary>
		CopyState gCopyState = CopyState.Idle;
		/// <summary>
		/// OFP state, with the same pattern as gCopyState but driven by StartOFPCopy.
		/// </summary>
		CopyState gOFPState = CopyState.Idle;
		/// <summary>
		/// Shared between threads: CopyStart writes Schedule before starting the thread, the
		/// callbacks replace or update it, and CopyStatus reads the counters.
		/// </summary>
		EvviRix.FKSync.CopyProgress gxCopyProgress = new EvviRix.FKSync.CopyProgress();
		#endregion Private Properties
	}
}
