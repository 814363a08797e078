using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using EvviRix;

namespace FKCleanup
{
	/// <summary>
	/// CleanRepository provides support for purging old or extra versions from an FK repository
	/// </summary>
	public class CleanRepository
	{
		// Build a sorted array of versions in this directory
		// Sort descending -- latest versions first
		// Remove any _CHUNK.* files
		static bool BuildList( out ArrayList aVers, CleanupSettings xCleanupSettings )
		{
			aVers = new ArrayList();
			int iDeleted = 0;

			// This guards against running on a path outside the repository.
			if( xCleanupSettings.sVerDirectory.IndexOf( Branding.DirectoryName ) < 0 )
			{
				xCleanupSettings.sErrorMessage = "Internal error 1 -- not version directory: " + xCleanupSettings.sVerDirectory;
				return false;
			}

			string[] saFiles = System.IO.Directory.GetFiles( xCleanupSettings.sVerDirectory, "????-??-??_??.??.??.???*" );
			// Names begin with a fixed-width timestamp, so an ordinal sort puts them in time
			// order, and reversing it puts the newest first.
			Array.Sort( saFiles );
			Array.Reverse( saFiles );

			for( int i = 0;  i < saFiles.Length;  i++ )
			{
				FKFilename f = new FKFilename( saFiles[i], xCleanupSettings.xTarget );
				// Chunked files are deleted only when bDelete is set and never enter the version
				// list.
				if( f.IsChunked )
				{
					if( xCleanupSettings.bDelete )
					{
						// This keeps the first message already recorded.
						if( xCleanupSettings.sErrorMessage.Length == 0 )
							xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_3 + xCleanupSettings.sVerDirectory;
						CleanRepository.DeleteVersion( new FileInfo( f.FullPath ), xCleanupSettings );
					}
				}
				else if( f.IsDeleted )
					iDeleted++;
				else if( f.IsVersionName )
					aVers.Add( f );
			}

			// Only "DELETED" markers remain, with no real version, so the markers are removed.
			// Errors are ignored.
			if( iDeleted > 0 && aVers.Count == 0 )
			{
				// This appears to be a directory with only "DELETED" entries remaining, no actual files
				foreach( string sFile in saFiles )
				{
					if( Path.GetFileName(sFile).Contains( "_DELETED" ) )
					{
						try
						{
							File.Delete( sFile );
						}
						catch
						{}
					}
				}
			}

			return true;
		}

		// Delete the specifified file, and adjust counters if CleanupSettings is not null
		public static void DeleteVersion( FileInfo xFile, CleanupSettings xCleanupSettings )
		{
			try
			{
				if( xFile.Exists )
				{
					long lSize = xFile.Length;
					// A read-only attribute would make Delete throw, so it is cleared first.
					xFile.IsReadOnly = false;
					xFile.Delete();
					// Counters change only after a successful delete. A missing file or an error
					// leaves them unchanged.
					if( xCleanupSettings != null )
					{
						++xCleanupSettings.iDeleted;
						xCleanupSettings.iBytesDeleted += lSize;
					}
				}
			}
			catch
			{
				// deliberately ignoring any errors
			}
		}

		// Delete files older than a certain age from the specified repository directory
		// Leave one or more most-recent files in place, so that FK itself can look up
		// the last file timestamp when starting up.
		//
		// Order is:
		//    Build a list of version files, sorted descending
		//    See if the list contains any files older than the age specified
		//        If so, note the index and proceed
		//        If not, return
		//    If no old files, keep at least one file
		//        See if any older files exist...  If not, we're done.
		//    Scan the list for files if an older timestamp
		//        Note the oldest file to keep, save that in the base, and REBASE
		public static bool FKPurgeAge( CleanupSettings xCleanupSettings )
		{
			try
			{
				// Build a list of all version files in this directory
				ArrayList aVers;
				if( !BuildList( out aVers, xCleanupSettings ) )
					return false;

				// Search the list for files older than the age
				bool bFound = false;
				int i;
				for( i = 0;  i < aVers.Count;  i++ )
				{
					FKFilename f = (FKFilename)aVers[i];
					if( f.TimestampUtc < xCleanupSettings.dAgeUtc )
					{
						// Step back to the last version still newer than the cutoff; -1 means even
						// the newest version is older.
						--i;		// want previous array element
						bFound = true;
						break;
					}
				}

				// Done?
				if( !bFound || i == aVers.Count - 1 )
					return true;

				// Rebase the list to keep at least one version even if all of them are older than the date
				if( i < 0 )
				{
					// Before we go any further, make sure that there isn't another file which
					// might otherwise be the base that was already deleted but not yet reaped.
					if( !xCleanupSettings.bKeepCurrent && !xCleanupSettings.bExists )
					{
						// A deletion record newer than the cutoff means the newest version must
						// survive as the base.
						if( xCleanupSettings.dDeleted > xCleanupSettings.dAgeUtc )
							xCleanupSettings.bKeepCurrent = true;
					}

					return FKCleanup.CleanRepository.FKPurgeKeep( xCleanupSettings );
				}

				FKLogging.FKLog( "REBASE age " + FKSQLite.DateTimeString( xCleanupSettings.dAgeUtc, 3 )
					+ " UTC -- " + aVers.Count + " entries, new base = " + i
					+ " = " + ((FKFilename)aVers[i]).FullPath, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Initialization );

				// A dry run only tallies the files past the new base.
				if( !xCleanupSettings.bDelete )
				{
					for( int j = i+1;  j < aVers.Count;  j++ )
					{
						FileInfo xFile = new FileInfo( ((FKFilename)aVers[j]).FullPath );
						++xCleanupSettings.iDeleted;
						xCleanupSettings.iBytesDeleted += xFile.Length;
					}
					return true;
				}

				// Rebase from this point
				return FKPurgeRebase( aVers, i, xCleanupSettings );
			}
			catch( Exception e )
			{
				xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_7 + xCleanupSettings.sVerDirectory + ": " + e.Message;
				return false;
			}
		}


		// Delete all but the most recent N versions from a repo (prune and/or rebase, but leave at least one file).
		public static bool FKPurgeKeep( CleanupSettings xCleanupSettings )
		{
			try
			{
				// bKeepCurrent turns "keep none" into "keep one".
				if( xCleanupSettings.iKeep == 0 && xCleanupSettings.bKeepCurrent )
					xCleanupSettings.iKeep = 1;

				// Keeping none removes every file, not only versions, and then the directory
				// itself; a dry run only counts.
				if( xCleanupSettings.iKeep == 0 )
				{
					// Before we go away, make sure that we've deleted everything in this directory, including older
					// "_DELETED" and "_TEMP" files, and "specification.txt" or similar
					DirectoryInfo dirInfo = new DirectoryInfo( xCleanupSettings.sVerDirectory );
					FileInfo[] tempFiles = dirInfo.GetFiles();
					foreach( FileInfo fileToDelete in tempFiles )
					{
						if( xCleanupSettings.bDelete )
							DeleteVersion( fileToDelete, xCleanupSettings );
						else
						{
							++xCleanupSettings.iDeleted;
							xCleanupSettings.iBytesDeleted += fileToDelete.Length;
						}
					}
					if( xCleanupSettings.bDelete )
						Directory.Delete( xCleanupSettings.sVerDirectory, true );

					return true;
				}

				// Build a list of all version files in this directory
				ArrayList aVers;
				if( !BuildList( out aVers, xCleanupSettings ) )
					return false;

				// Find the oldest version to keep
				bool bFound = false;
				int i;
				uint iCount = 0;
				for( i = 0;  i < aVers.Count;  i++ )
				{
					// A DELTA and a BASE sharing one timestamp count as one version. For example,
					// with 5@delta, 5@base, 4 and iKeep 2, i stops at 2 and keeps both files of
					// timestamp 5.
					if( i < aVers.Count - 1 && IsSameVersion( (FKFilename)aVers[i], (FKFilename)aVers[i+1] ) )
						i++;	// no need to double count DELTA and BASE versions of the same timestamp

					++iCount;
					if( iCount == xCleanupSettings.iKeep )
					{
						bFound = true;
						break;
					}
				}

				// Done?
				if( !bFound || i == aVers.Count - 1 )
					return true;

				FKLogging.FKLog( "REBASE keep " + xCleanupSettings.iKeep + " -- " + aVers.Count + " entries, new base = " + i
					+ " = " + ((FKFilename)aVers[i]).FullPath, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Initialization );

				// A dry run only tallies the files past the new base.
				if( !xCleanupSettings.bDelete )
				{
					for( int j = i+1;  j < aVers.Count;  j++ )
					{
						FileInfo xFile = new FileInfo( ((FKFilename)aVers[j]).FullPath );
						++xCleanupSettings.iDeleted;
						xCleanupSettings.iBytesDeleted += xFile.Length;
					}
					return true;
				}
				
				// Rebase from this point
				return FKPurgeRebase( aVers, i, xCleanupSettings );
			}
			catch( Exception e )
			{
				xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_7 + xCleanupSettings.sVerDirectory + ": " + e.Message;
				return false;
			}
		}


		// Given a sorted array of versions, make the version at the specified index the new base:
		// rebuild the newer deltas against it and delete all older versions.
		public static unsafe bool FKPurgeRebase( ArrayList aVers, int iIndex, CleanupSettings xCleanupSettings )
		{
			// For a store target, file access control is left alone.
			FKTarget xTarget = xCleanupSettings.xTarget;
			DirectorySecurity accessControl = null;
			FileSecurity fileSecurity = null;
			bool bIsTargetStore = false;
			if( xTarget != null )
				bIsTargetStore = xTarget.IsOptionSet( FKTargets.TARGET_OPTIONS.TO_STORE );

			// Temporary files, deleted when we're done.
			ArrayList aTempFiles = new ArrayList();

			try
			{
				string sTemp = "";
				FileInfo fileInfoNew;
				int ret;

				FKFilename xNewBase = (FKFilename)aVers[iIndex];
				string sDirectory = xNewBase.ParentDirTrimmed();
				string sBasefile = xNewBase.FullPath;

				// New files get the directory's security
				if( !bIsTargetStore )
				{
					// New files get the directory's security descriptor; for a store target this
					// is skipped. FKFileSDForDir reads the directory's security itself, and gives
					// none where the system keeps none (Mono): then none is set either.
					fileSecurity = FKSync.FKFileSDForDir( sDirectory, accessControl );
					bIsTargetStore = null == fileSecurity;
				}

				// If the new base is compressed, it must be expanded to a temporary file
				bool bAllFilesCompressed = xNewBase.IsCompressed;
				if( bAllFilesCompressed )
				{
					// Compressed versions can only be retrieved through a target.
					if( xTarget == null )
					{
						xCleanupSettings.sErrorMessage = string.Format( FKCleanup.Strings.CleanRepository_12, Branding.Repository, xCleanupSettings.sVerDirectory );
						return false;
					}

					// A compressed delta is retrieved and stored again as a compressed baseline.
					if( xNewBase.IsDelta )
					{
						// Retrieve the expanded delta
						try
						{
							sTemp = xNewBase.Retrieve( ref aTempFiles );
						}
						catch( ApplicationException )
						{
							// The new base could not be retrieved, so this pass drops the
							// unreadable compressed versions instead of rebasing. True is returned
							// so the directory is still treated as processed.
							RepairVersions( ref aTempFiles, aVers, iIndex );
							return true;
						}

						FileInfo fileInfo = new FileInfo( sTemp );
						string sNewBase = Path.Combine( sDirectory, xNewBase.BuildCompressedBaseName( fileInfo.Length ) );
						FKFilename fNewBase = new FKFilename( sNewBase, xCleanupSettings.xTarget );
						sNewBase = FKFilename.EncryptedFilename(fNewBase);
						ret = FKTargets.rs_compress_encrypt_file( sTemp, sNewBase, xCleanupSettings.xTarget.SecretName );
						fileInfoNew = new FileInfo( sNewBase );
						if( ret != 0 )
						{
							DeleteVersion( fileInfoNew, xCleanupSettings );
							string sRet = new string( FKTargets.rs_strerror( ret ) );
							xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_13 + sTemp + " to " + sNewBase + ": " + sRet;
							return false;
						}

						if( !bIsTargetStore )
							fileInfoNew.SetAccessControl( fileSecurity );

						// Update the files total -- we'll be deleting our source below
						--xCleanupSettings.iDeleted;
						// The new compressed baseline will outlive its source delta, which is
						// deleted just below and counted there. Backing out one file and its bytes
						// keeps the tally net. For example, deleting a 100-byte delta adds 1 and
						// 100, and this 400-byte base subtracts 1 and 400, a net change of 0 files
						// and -300 bytes.
						xCleanupSettings.iBytesDeleted -= fileInfoNew.Length;		// iBytesDeleted is more like "bytes stored"

						// Next, delete the deltafile that we have expanded
						DeleteVersion( new FileInfo( sBasefile ), xCleanupSettings );
					}
					else
					{
						// Retrieve this baseline file
						sTemp = Path.Combine( Path.GetTempPath(), FKFilename.DecryptedFilename( xNewBase.UncompressedName ) );
						aTempFiles.Add( sTemp );

						// If it's also encrypted, we'll need to decrypt and decompress at the same time
						if( xNewBase.IsEncrypted )
							ret = FKTargets.rs_decrypt_uncompress_file( sBasefile, sTemp, xCleanupSettings.xTarget.SecretName );
						else
							ret = FKTargets.rs_uncompress( sBasefile, sTemp );

						if( ret != 0 )
						{
							string sRet = new string( FKTargets.rs_strerror( ret ) );
							xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_14 + sBasefile + ": " + sRet;
							try
							{
								File.Delete( sTemp );
							}
							catch
							{
								// Do nothing -- tmp file may have been deleted after an abend, or has stray handles open on it
							}
							return false;
						}
					}
					sBasefile = sTemp;
				}
				else
				{
					if( xTarget != null || xNewBase.IsEncrypted )
					{
						// Only EFS encrypted files can be handled in place.
						if( !xNewBase.IsEFS )
						{
							xCleanupSettings.sErrorMessage = string.Format( FKCleanup.Strings.CleanRepository_15, Branding.Target, xCleanupSettings.sVerDirectory );
							return false;
						}
					}

					// A delta is expanded into a full version.
					if( xNewBase.IsDelta )
					{
						string sNewBase = xNewBase.ExpandedName();
						FileInfo file = new FileInfo( sNewBase );
						// An expanded file may already exist, for example after an earlier
						// interrupted run; then it is reused and not counted again.
						if( !file.Exists )
						{
							ret = FKTargets.rs_fkexpand( sBasefile, sNewBase, null, 0 );
							if( ret != 0 )
							{
								HandleFailedExpansion( sBasefile, ret, out xCleanupSettings.sErrorMessage );
								return false;
							}

							file.Refresh();
							if( !bIsTargetStore )
								file.SetAccessControl( fileSecurity );	// Note we must Refresh before we do this

							// Update the repository totals
							--xCleanupSettings.iDeleted;
							// Same offset as for compressed files: the expanded version replaces
							// the delta counted as deleted below, so the counters record only the
							// net change.
							xCleanupSettings.iBytesDeleted -= file.Length;		// iBytesDeleted is more like "bytes stored"
						}

						// Next, delete the deltafile that we have expanded
						DeleteVersion( new FileInfo( sBasefile ), xCleanupSettings );
						// The expanded file becomes the base that the newer deltas are rebuilt
						// against.
						sBasefile = sNewBase;
						xNewBase = new FKFilename( sBasefile, xCleanupSettings.xTarget );
					}
				}

				// Look through the newer versions to see what we should change
				for( int i = 0;  i < iIndex;  i++ )
				{
					FKFilename xVers = (FKFilename)aVers[i];
					string sVers = xVers.FullPath;
					string sNewerName = "";
					string sTmpName = "";

					if( xVers.IsDelta )
					{
						// Find the parent this delta is based on.  If the parent is missing or older
						// than the new base, the delta must be rebuilt against the new base.
						try
						{
							// Find out what parent this delta is pointing to
							sNewerName = Path.Combine( sDirectory, xVers.BaseName() );
						}
						catch( ArgumentException )
						{
							if( !HandleFailedExpansion( sVers, xVers.Ret, out xCleanupSettings.sErrorMessage ) )
								return false;
							continue;
						}

						// Make sure the parent is actually a base...
						FKFilename fnNewerName = new FKFilename( sNewerName, xCleanupSettings.xTarget );
						// A delta must point at a base version, never at another delta.
						if( ! fnNewerName.IsVersionName || fnNewerName.IsDelta )
						{
							xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_16 + sNewerName;
							return false;
						}

						// Does the parent version file exist?
						bool bFileExists = false;
						if( bAllFilesCompressed )
						{
							// Compressed names carry extra fields before the extension, so the
							// parent is found by wildcard; the second pattern allows the "_?"
							// suffix form.
							string sPattern = Path.GetFileNameWithoutExtension(sNewerName) + ".S*." + xVers.Extension;
							string[] paFiles = System.IO.Directory.GetFiles( fnNewerName.ParentDir, sPattern );
							if( paFiles.Length == 0 )
							{
								sPattern = Path.GetFileNameWithoutExtension(sNewerName) + "_?.S*." + xVers.Extension;
								paFiles = System.IO.Directory.GetFiles( fnNewerName.ParentDir, sPattern );
							}
							// Exactly one match counts as the parent existing; no match or several
							// matches are both treated as missing, and the delta is rebuilt.
							bFileExists = (paFiles.Length == 1);
						}
						else
							bFileExists = File.Exists(sNewerName);

						// Versions older than the new base are removed at the end, so a delta
						// whose parent is missing or among those older versions must be rebuilt
						// against the new base first, or it could no longer be expanded.
						if( !bFileExists || fnNewerName.TimestampUtc < xNewBase.TimestampUtc )
						{
							// REPAIR the delta
							if( bAllFilesCompressed )
							{
								// Retrieve the expanded delta
								sTmpName = xVers.Retrieve( ref aTempFiles );

								// Buffer for the new delta's name
								StringBuilder sBuf = new StringBuilder( sVers.Length + 50 );
								ret = FKTargets.rs_fkdelta( sBasefile, sTmpName, sBuf, sBuf.Capacity );

								string sBuffer = sBuf.ToString();
								if( ret != 0 )
								{
									if( HandleFailedExpansion( sBuffer, ret, out xCleanupSettings.sErrorMessage ) )
										continue;
									return false;
								}

								fileInfoNew = new FileInfo( sTmpName );

								// Compress the new delta under its compressed name.
								xVers = new FKFilename( sBuffer, xCleanupSettings.xTarget );
								string newName = Path.Combine( sDirectory, xVers.BuildCompressedName( fileInfoNew.Length ) );
								FKFilename newFile = new FKFilename( newName, xCleanupSettings.xTarget );
								newName = FKFilename.EncryptedFilename( newFile );
								ret = FKTargets.rs_compress_encrypt_file( sBuffer, newName, xCleanupSettings.xTarget.SecretName );
								fileInfoNew = new FileInfo( newName );
								if( ret != 0 )
								{
									DeleteVersion( fileInfoNew, xCleanupSettings );
									sTemp = new string( FKTargets.rs_strerror( ret ) );
									xCleanupSettings.sErrorMessage = FKCleanup.Strings.CleanRepository_20 + sBuffer + ": " + sTemp;
									return false;
								}

								if( !bIsTargetStore )
									fileInfoNew.SetAccessControl( fileSecurity );

								DeleteVersion( new FileInfo( sVers ), xCleanupSettings );
							}
							else
							{
								// Expand the delta to a temp file
								sTmpName = FKTargets.TempFile( Path.GetDirectoryName( sVers ) );
								aTempFiles.Add( sTmpName );
								ret = FKTargets.rs_fkexpand( sVers, sTmpName, null, 0 );
								if( ret != 0 )
								{
									// Don't clean up the old file -- we'll get that when we sweep the directory.
									// Otherwise, we could corrupt the base before the directory cleanup finishes.
									if( HandleFailedExpansion( sVers, ret, out xCleanupSettings.sErrorMessage ) )
										continue;
									return false;
								}

								StringBuilder sBuf = new StringBuilder( sVers.Length + 10 );
								ret = FKTargets.rs_fkdelta( sBasefile, sTmpName, sBuf, sBuf.Capacity );
								string sBuffer = sBuf.ToString();
								if( ret != 0 )
								{
									// Don't clean up the old file -- we'll get that when we sweep the directory.
									// Otherwise, we could corrupt the base before the directory cleanup finishes.
									if( HandleFailedExpansion( sBuffer, ret, out xCleanupSettings.sErrorMessage ) )
										continue;
									return false;
								}

								// The old delta is removed before the rebuilt one is moved into
								// its name, because File.Move fails if the target exists.
								DeleteVersion( new FileInfo( sVers ), xCleanupSettings );
								File.Move( sBuffer, sVers );

								if( !bIsTargetStore )
									File.SetAccessControl( sVers, fileSecurity );
							}
						}
					}
				}

				// Remove all the files after this one
				for( int i = iIndex+1;  i < aVers.Count;  i++ )
				{
					DeleteVersion( new FileInfo( ((FKFilename)aVers[i]).FullPath ), xCleanupSettings );
				}
			}
			catch( Exception e )
			{
				xCleanupSettings.sErrorMessage = e.ToString();
				FKLogging.FKLog( "REBASE -- Exception " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
				return false;
			}
			finally
			{
				// Temp files are deleted with null settings so they never change the repository
				// counters, and this also runs on early returns.
				foreach( string sTempFile in aTempFiles )
					DeleteVersion( new FileInfo( sTempFile ), null );
			}

			return true;
		}

		// For files that we don't recognize, try to delete them, otherwise we can't expand our deltas here.
		static unsafe bool HandleFailedExpansion( string sDeltafile, int iRet, out string sErrorMessage )
		{
			string sException = "";
			sErrorMessage = "";

			FKTargets.RS_RESULT[] aDeleteResults = { FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR, FKTargets.RS_RESULT.RS_RESULT_CORRUPT, FKTargets.RS_RESULT.RS_RESULT_BAD_FILE_FORMAT, FKTargets.RS_RESULT.RS_RESULT_EOF };

			// Only these result codes mark a file as unreadable and worth deleting; any other code
			// leaves the file in place.
			bool bDeleted = Array.IndexOf( aDeleteResults, (FKTargets.RS_RESULT)iRet ) >= 0;
			if( bDeleted )
			{
				try
				{
					FileInfo fileInfo = new FileInfo( sDeltafile );
					fileInfo.Attributes &= ~FileAttributes.ReadOnly;
					fileInfo.Delete();
				}
				catch( Exception ee )
				{
					bDeleted = false;
					sException = ee.Message;
				}
			}

			string sError = new string( FKTargets.rs_strerror( iRet ) );
			// True tells the caller to skip this file and go on. False is returned only when a
			// file that should be deleted could not be.
			if( bDeleted )
			{
				sErrorMessage = string.Format( FKCleanup.Strings.CleanRepository_22, sDeltafile, sError );
				return true;
			}

			if( sException.Length > 0 )
			{
				sErrorMessage = string.Format( FKCleanup.Strings.CleanRepository_23, sDeltafile, sError, sException );
				return false;
			}

			sErrorMessage = string.Format( FKCleanup.Strings.CleanRepository_24, sDeltafile, sError );
			return true;
		}

		// Checks the compressed versions in the list, and deletes those that cannot be retrieved
		// and compressed baselines that are actually delta files.
		static void RepairVersions( ref ArrayList aTempFiles, ArrayList aVers, int iIndex )
		{
			StringBuilder sBuf = new StringBuilder( 4096 );

			for( int i = 0;  i < aVers.Count;  i++ )
			{
				FKFilename f = (FKFilename)aVers[i];

				if( !f.IsDelta && !f.IsChunked && f.IsCompressed )
				{
					// In slow mode each file yields to the idle check.
					if( !frmFKCleanup.gbFast )
						FKSync.IdleCheck();
					long lUncompressedSize = 0;		// This gets set in rs_fkdeltainfo, but we need to pass a valid pointer to it...
					string sTemp = "";

					try
					{
						sTemp = f.Retrieve( ref aTempFiles );
						long lExpandedSize = f.UncompressedSize;
						FileInfo fileInfo = new FileInfo( sTemp );

						if( lExpandedSize != fileInfo.Length )
							throw new ApplicationException( "Expanded CFP baseline size wrong -- expected " + lExpandedSize + ", got " + fileInfo.Length );

						int ret = FKTargets.rs_fkdeltainfo( sTemp, ref lUncompressedSize, sBuf, sBuf.Capacity );
						// rs_fkdeltainfo is expected to report RS_RESULT_FKHEADER_ERROR for a true
						// baseline, since a baseline has no delta header; any other result,
						// including success, means the file parses as a delta and it gets deleted.
						if( ret != (int)FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR )
							throw new ApplicationException( "A CFP baseline file is actually a delta file." );
					}
					catch( Exception e )
					{
						DeleteVersion( new FileInfo( f.FullPath ), null );
						FKLogging.FKLog( "REPAIR -- Deleting " + f.FullPath + " " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization ); 
					}
				}
			}

			// Scan the deltas
			for( int i = 0;  i < aVers.Count;  i++ )
			{
				FKFilename f = (FKFilename)aVers[i];

				if( f.IsDelta && !f.IsChunked && f.IsCompressed )
				{
					if( !frmFKCleanup.gbFast )
						FKSync.IdleCheck();
					
					try
					{
						string sDeltaNameDecompressed = f.Retrieve( ref aTempFiles );
						// IMPORTANT -- Don't delete sDeltaNameDecompressed here -- it's in aTempFiles, so it'll be deleted by exit processing
					}
					catch( Exception e )
					{
						DeleteVersion( new FileInfo( f.FullPath ), null );
						FKLogging.FKLog( "REPAIR -- Deleting " + f.FullPath + " " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
					}
				}
			}
		}


		// Two file names, same extension and timestamp
		public static bool IsSameVersion( FKFilename xFKFile1, FKFilename xFKFile2 )
		{
			// Requires both names to parse as versions; names differing only in delta or base form
			// compare equal.
			return xFKFile1.IsVersionName && xFKFile2.IsVersionName && xFKFile1.Extension == xFKFile2.Extension && xFKFile1.TimestampUtc == xFKFile2.TimestampUtc;
		}

		// Two file names, same extension and timestamp
		public static bool IsSameVersion( string sFile1, string sFile2 )
		{
			FKFilename xFKFile1 = new FKFilename( sFile1 );
			FKFilename xFKFile2 = new FKFilename( sFile2 );

			return IsSameVersion( xFKFile1, xFKFile2 );
		}
	}
}
