/*
 * Stores and reads back job records in solmezaHistory, keeping each job's errors as child rows in
 * solmezaError. Save inserts a new row when Id is 0 and captures the generated identity; otherwise
 * it updates the row with that Id. It then replaces every error row for the job with the current
 * Errors list. Load reads all rows for one agent, shifting the three time columns by the logged-in
 * admin's time zone offset, and BuildListFromQuery turns each row into an object whose Errors it
 * fills through LoadErrors.
 */
using System;

using Valtania.DB.SQL;

using System.Collections.Generic;
using Valtania;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Log;
using Valtania.Diagnostics;
using Pridavex.SB.VSAInterop.Admin;
using Newtonsoft.Json;

namespace SOLMEZA.WebLib
{
	public class SolmezaHistory
	{
		/// <summary>
		/// Backing field for ProcessInstance, which Save writes to the processInstance column; the
		/// load query does not select that column.
		/// </summary>
		protected Guid     m_processInstance;

		public int         Id                              { get;set; }
		public string      AgentGuid                       { get;set; }
		/// <summary>
		/// Filled by BuildListFromQuery from guestAgentGuid, but it is not among the columns Save
		/// writes.
		/// </summary>
		public string      GuestAgentGuid                  { get;set; }
		/// <summary>
		/// Save stores both null and Guid.Empty as SQL NULL.
		/// </summary>
		public Guid?       ProfileGuid                     { get;set; }

		[JsonConverter(typeof(Valtania.Transform.EnumAsString))]
		public JobType     JobType                         { get;set; }

		[JsonConverter(typeof(Valtania.Transform.EnumAsString))]
		public StartType   StartType                       { get;set; }

		public DateTime    StartTime                       { get;set; }
		/// <summary>
		/// Save stores both null and DateTime.MinValue as SQL NULL, and the same holds for
		/// TimeoutTime.
		/// </summary>
		public DateTime?   EndTime                         { get;set; }
		public DateTime?   TimeoutTime                     { get;set; }

		public string      Status                          { get;set; }

		/// <summary>
		/// Must be non-null before Save, because the foreach over it would throw on null.
		/// </summary>
		public List<SolmezaError> Errors                       { get;set; }

		public Guid        ProcessInstance                 {
															get { return m_processInstance; }
															set { m_processInstance = value; }
														   }
		public long        ExceptionCount                  { get; set; }
		public long        TaskId                          { get; set; }
		public long        NumberOfFiles                   { get; set; }
		public long        NumberOfFilesTransferred        { get; set; }
		public long        TotalDataTransferredBytes       { get; set; }
		public long        TotalDataStorageUsedRawBytes    { get; set; }
		public long        TotalDataStorageUsedActualBytes { get; set; }
		public TimeSpan    TotalTime                       {
		 													  get {
																	//Can't call TotalTime if the job hasn't finished
																	Valtania.Diagnostics.Contract.Assert((EndTime != null || TimeoutTime != null), "Must have either an end time or timeout time");
																	// EndTime wins when both are set, so TimeoutTime
																	// counts only for a job that has no end time.
																	DateTime? endTime = EndTime ?? TimeoutTime;
																	// Example: a StartTime of 10:00:00.000 and an
																	// EndTime of 10:05:30.750 give 00:05:30.750 here,
																	// and the returned value drops this to 00:05:30. The
																	// Days part is kept, so runs longer than a day still
																	// count their whole days.
																	TimeSpan aux = endTime.Value - StartTime;

																	//we do this to get rid off milliseconds.
																	return new TimeSpan(aux.Days, aux.Hours, aux.Minutes, aux.Seconds);
																  }

														  		}
        /// <summary>
        /// Runs the insert or update first, because the error rows that follow need the Id the
        /// insert assigns. All solmezaError rows for that Id are then deleted and one row is
        /// inserted per Errors entry, so saving the same job twice leaves no duplicate errors.
        /// </summary>
        public void Save()
		{
			DateTime currentDate = DateTime.UtcNow;

			// Shared by both the insert and the update, and only the update adds id to it.
			SQLParams parameters = new SQLParams {
										  { "agentGuid",
										    AgentGuid                       		},
										  { "profileGuid",
										    ProfileGuid == null ||
											ProfileGuid == Guid.Empty       ?
										    (object)DBNull.Value :
										    ProfileGuid                     		},
										  { "jobType",
											JobType.ToString()              		},
										  { "startType",
											StartType.ToString()              		},
										  { "startTime",
										  	StartTime                       		},
										  { "endTime",
										    EndTime == null ||
											EndTime == DateTime.MinValue    		?
										    (object)DBNull.Value :
										    EndTime                         		},
										  { "timeoutTime",
										    TimeoutTime == null ||
											TimeoutTime == DateTime.MinValue    ?
										    (object)DBNull.Value :
										    TimeoutTime                     		},
										  { "numberOfFiles",
										    NumberOfFiles                   		},
										  { "numberOfFilesTransferred",
										    NumberOfFilesTransferred        		},
										  { "totalDataTransferredBytes",
										    TotalDataTransferredBytes       		},
										  { "totalDataStorageUsedRawBytes",
										    TotalDataStorageUsedRawBytes    		},
										  { "totalDataStorageUsedActualBytes",
										    TotalDataStorageUsedActualBytes 		},
										  { "status",
										    Status                         		 	},
										  { "exceptionCount",
										    ExceptionCount                  		},
										  { "taskId",
										    TaskId                          		},
										  { "processInstance",
										    ProcessInstance                			},
									  };

			// Id 0 marks a record not yet stored. SCOPE_IDENTITY() returns the identity this
			// insert generated, and it becomes Id so that later saves update the same row.
			if(Id == 0)
			{
				Id = SQLClientExecute.ScalarOperation<int>
				(
					@"
					INSERT INTO
						solmezaHistory (
							agentGuid,
							profileGuid,
							jobType,
							startType,
							startTime,
							endTime,
							timeoutTime,
							numberOfFiles,
							numberOfFilesTransferred,
							totalDataTransferredBytes,
							totalDataStorageUsedRawBytes,
							totalDataStorageUsedActualBytes,
							status,
							exceptionCount,
							taskId,
							processInstance
						) VALUES (
							@agentGuid,
							@profileGuid,
							@jobType,
							@startType,
							@startTime,
							@endTime,
							@timeoutTime,
							@numberOfFiles,
							@numberOfFilesTransferred,
							@totalDataTransferredBytes,
							@totalDataStorageUsedRawBytes,
							@totalDataStorageUsedActualBytes,
							@status,
							@exceptionCount,
							@taskId,
							@processInstance
						);

					SELECT SCOPE_IDENTITY();",
				parameters
				);
			}
			else
			{
				parameters.Add( "id", Id );
				//update the existing job
				SQLClientExecute.NonQueryOperation(
					@"
					UPDATE
						solmezaHistory
					SET
						agentGuid = @agentGuid,
						profileGuid = @profileGuid,
						jobType = @jobType,
						startType = @startType,
						startTime = @startTime,
						endTime = @endTime,
						timeoutTime = @timeoutTime,
						numberOfFiles = @numberOfFiles,
						numberOfFilesTransferred = @numberOfFilesTransferred,
						totalDataTransferredBytes = @totalDataTransferredBytes,
						totalDataStorageUsedRawBytes = @totalDataStorageUsedRawBytes,
						totalDataStorageUsedActualBytes = @totalDataStorageUsedActualBytes,
						status = @status,
						exceptionCount = @exceptionCount,
						taskId = @taskId,
						processInstance = @processInstance
					WHERE
						id = @id
					",
				parameters );
			}

			//clean up older errors for this ending job
			SQLClientExecute.NonQueryOperation(
				@"
				DELETE FROM
					solmezaError
				WHERE
					solmezaHistoryId = @id
				",
			new SQLParams { { "id",   Id } } );

			//create new errors for the ending job
			foreach( SolmezaError solmezaError in Errors )
			SQLClientExecute.NonQueryOperation(
				@"
					INSERT INTO solmezaError (
						solmezaHistoryId,
						name,
						details
					) VALUES (
						@id,
						@name,
						@details
					)
				",
				new SQLParams {
								{ "id", 	  Id               				},
								{ "name", 	  solmezaError.Name    				},
								{ "details",  solmezaError.Details 				}
							   }
			);
		}

		/// <summary>
		/// Returns every history row for agentGuid, latest endTime first, with rows that have no
		/// endTime last because SQL Server orders NULL lowest; an agent without rows yields an
		/// empty list.
		/// </summary>
		public static List<SolmezaHistory> Load( string agentGuid )
		{
			// id
			// query from History table based on agentGUID
			string query = @"	SELECT
									id,
									agentGuid,
									guestAgentGuid,
									profileGuid,
									DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, startTime) AS startTime,
									DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, endTime) AS endTime,
									DATEADD(MINUTE, -1 * @timeZoneOffsetFromUTC, timeoutTime) AS timeoutTime,
									status,
									startType,
									jobType,
									numberOfFiles,
									numberOfFilesTransferred,
									totalDataTransferredBytes,
									totalDataStorageUsedRawBytes,
									totalDataStorageUsedActualBytes,
									ISNULL(exceptionCount, 0) as exceptionCount,
									ISNULL(taskId, 0) as taskId
								FROM
									solmezaHistory
								WHERE
									agentGuid = @agentGuid
								ORDER BY endTime DESC
							";

			// The offset is subtracted in minutes, so with an offset of 300 a stored startTime of
			// 15:00 comes back as 10:00, and NULL times stay NULL.
			return BuildListFromQuery( query, new SQLParams { { "agentGuid", agentGuid}, { "timeZoneOffsetFromUTC", AdminInfo.GetLoggedInAdminInfo().TimeZoneOffsetFromUTC} } );
		}

		/// <summary>
		/// The query must return every column read below; Load's query supplies them, using ISNULL
		/// to default exceptionCount and taskId to 0.
		/// </summary>
		protected static List<SolmezaHistory> BuildListFromQuery( string query, SQLParams parameters )
		{
			List<SolmezaHistory> historyItems = new List<SolmezaHistory>();
			SQLClientExecute.ReaderOperation( query, parameters,
				reader =>
				{
				SolmezaHistory historyItem = new SolmezaHistory {
											Id 			    	          = reader["id"].To<int>(),
											AgentGuid    	        		  = reader["agentGuid"].To<string>(),
											GuestAgentGuid    	        	  = reader["guestAgentGuid"].To<string>(),
											ProfileGuid 		  		      = reader["profileGuid"].To<Guid>(),
											StartTime   		  	      	  = reader["startTime"].To<DateTime>(),
											EndTime     		  	      	  = reader["endTime"].To<DateTime?>(),
											TimeoutTime 		  	      	  = reader["timeoutTime"].To<DateTime?>(),
											Status      		  	      	  = reader["status"].To<string>(),
											JobType     		  	      	  = reader["jobType"].To<JobType>(),
											StartType   		  	      	  = reader["startType"].To<StartType>(),
											ExceptionCount       		      = reader["exceptionCount"].To<long>(),
											TaskId            			      = reader["taskId"].To<long>(),
											NumberOfFiles            	      = reader["numberOfFiles"].To<long>(),
											NumberOfFilesTransferred          = reader["numberOfFilesTransferred"].To<long>(),
											TotalDataTransferredBytes         = reader["totalDataTransferredBytes"].To<long>(),
											TotalDataStorageUsedRawBytes      = reader["totalDataStorageUsedRawBytes"].To<long>(),
											TotalDataStorageUsedActualBytes   = reader["totalDataStorageUsedActualBytes"].To<long>(),
				                        };
				// Each row triggers its own error query, so loading n jobs issues n + 1 queries.
				historyItem.LoadErrors();
				historyItems.Add( historyItem );
				}
			);
			return historyItems;
		}

		/// <summary>
		/// Reads the error rows stored under this job's Id, so Id must already be set, as
		/// BuildListFromQuery or Save leaves it.
		/// </summary>
		public void LoadErrors()
		{
			// name
			// details
			// query from Errors table based off the historyId
			string query = @"	SELECT
									name,
									details
								FROM
									solmezaError
								WHERE
									solmezaHistoryId = @id
							";
			SQLParams parameters = new SQLParams {{ "id", Id}};

			// A new list replaces any existing one, so repeated calls don't pile up entries, and a
			// job without errors ends with an empty list rather than null.
			Errors = new List<SolmezaError>();
			SQLClientExecute.ReaderOperation(
				query,
				parameters,
				reader => {
							// Convert.ToString turns a NULL name or details into an empty string.
							Errors.Add(
								new SolmezaError{
												Name 		= Convert.ToString( reader["name"] ),
												Details 	= Convert.ToString( reader["details"] )
											}
							);
				}
			);
		}
	}
}
