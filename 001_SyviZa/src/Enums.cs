/*
 * Holds shared enums, callback delegate types and a GUID-shaped struct used by the other parts of
 * the program. They carry the progress and results of indexing, size calculation, backup, restore
 * and deletion. Status values reach the callbacks together with a message and, for some callbacks,
 * a progress number.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace SyviZa
{
    // Status
    public enum Status
    {
        /// <summary>
        /// Values are implicit and count up from zero, so the trailing numbers hold only while the
        /// order is kept. Inserting a member anywhere shifts every later value, and the comments or
        /// any stored integers would then disagree with the enum.
        /// </summary>
        MFT_START,                                 // 0
        MFT_ROOTHANDLE_CREATED,                    // 1
        MFT_JOURNAL_CREATED,                       // 2
        MFT_BEGIN_READING_MFT_ENTRIES,             // 3
        MFT_READING_FINISHED,                      // 4
        MFT_ERROR,                                 // 5
        MFT_DATABASE_ERROR,                        // 6
        MFT_CREATING_DIRECTORY_ENTRIES,            // 7
        MFT_WRITING_DIRECOTRIES_TO_DATABASE,       // 8
        MFT_CREATING_AND_WRITING_FILE_ENTRIES,     // 9
        MFT_FINISHED,                              // 10

        /// <summary>
        /// The groups follow one another without gaps: DRIVESCAN_STARTED is 11 because
        /// MFT_FINISHED, the eleventh member, is 10.
        /// </summary>
        DRIVESCAN_STARTED,                         // 11
        DRIVESCAN_SCANNING,                        // 12
        DRIVESCAN_ERROR,                           // 13
        DRIVESCAN_INDEXING_FAULT,                  // 14
        DRIVESCAN_FINISHED,                        // 15

        INDEX_CREATED,                             // 16
        INDEX_COULD_NOT_BE_CREATED,                // 17

        DB_CONNECTION_FAIL,                        // 18
        DB_FILE_DONT_EXISTS,                       // 19
        DB_FILE_DELETING_FAULT,                    // 20
        DB_FILE_DELETED,                           // 21

        GS_SIZE_CALCULATED,                        // 22
        GS_FILE_OR_DIR_NAME_IS_NULL_OR_ZERO,       // 23
        GS_INSUFFICIENT_ACCESS_RIGHTS,             // 24
        GS_FILE_OR_DIR_NOT_EXISTING,               // 25
        GS_DIRECTORY_READING_ERROR,                // 26

        BACKUP_COMPLETE,                           // 27
        BACKUP_FOLDER_CAN_NOT_BE_CREATED,          // 28
        BACKUP_ERROR,                              // 29
        BACKUP_ADDING_FILE_TO_FILETABLE,           // 30 
        BACKUP_SAVING_FILE,                        // 31
        BACKUP_FILE_TO_LARGE_FOR_BACKUP,           // 32
        BACKUP_FILENAME_BAD_FORMAT,                // 33
        BACKUP_DELETING_ERROR,                     // 34
        BACKUP_DELETED,                            // 35

        RESTORE_COMPLETE,                          // 36
        RESTORE_FILE_ERROR,                        // 37
        RESTORE_BACKUPFILE_NOT_EXIST,              // 38
        RESTORE_DESTINATION_PATH_NOT_EXISTS,       // 39
        RESTORE_FILE_CAN_NOT_BE_RESTORED,          // 40
        RESTORE_FILE_RESTORED,                     // 41
        RESTORE_FILE_EXISTS,                       // 42
        RESTORE_THREAD_ERROR,                      // 43

        DELETE_FILE_OR_DIRECTORY_NOT_EXIST,        // 44
        DELETE_FILE_OR_DIR_DELETED,                // 45
        DELETE_FILE_OR_DIR_DELETE_ERROR,           // 46
        DELETE_THREAD_PARAMETER_ERROR,             // 47
        DELETE_FILE_DELETED,                       // 48
        DELETE_CREATING_FILETABLE,                 // 49
        DELETE_BEGIN_DELETING,                     // 50

        /// <summary>
        /// These generic outcomes sit last, so ARGUMENT_ERROR has the highest value, 54.
        /// </summary>
        WORKING_LIST_IS_NULL_OR_EMPTY,             // 51
        ABORTED,                                   // 52
        ERROR,                                     // 53
        ARGUMENT_ERROR,                            // 54
    }

    // callback
    public delegate void GetIndexingStatus(Status status, string message);
    /// <summary>
    /// CreateIndexFinish has the same signature as GetIndexingStatus but is a distinct delegate
    /// type, so one cannot be assigned to the other without wrapping.
    /// </summary>
    public delegate void CreateIndexFinish(Status status, string message);
    public delegate void GetSizeStatus(Status status, int percent, string message);
    /// <summary>
    /// Size and delete results come back as whole lists of Info rather than as status codes.
    /// </summary>
    public delegate void GetSizeFinished(List<SyviZa.Info> info);
    public delegate void BackupFinished(Status status, string message);
    public delegate void GetBackupStatus(Status status, string message, int percent);
    public delegate void RestoreFinished(Status status, string message);
    public delegate void GetRestoreStatus(Status status, string message);
    public delegate void DeleteFinished(List<SyviZa.Info> info);
    public delegate void GetDeleteStatus(Status status, string message, int progress);

    // EntryType
    public enum EntryType
    {
        /// <summary>
        /// UNDEFINED is zero, so a default EntryType field reads as undefined until it is set.
        /// </summary>
        UNDEFINED,
        FILE,
        DIRECTORY
    };

    // Methodenwahl für Deletevorgang
    public enum DeleteMethod
    {
        /// <summary>
        /// The explicit zero makes SIMPLE the default; the remaining methods take 1 through 8 in
        /// order, ending with SHREDDER_GUTMANN as 8.
        /// </summary>
        SIMPLE=0,
        RECYCLEBIN,
        SHREDDER_FAST,
        SHREDDER_GOST,
        SHREDDER_DOD_E,
        SHREDDER_SHNEIER,
        SHREDDER_VSITR,
        SHREDDER_DOD_ECE,
        SHREDDER_GUTMANN
    };

    // Globally Unique Identifier
    public struct UUID
    {
        /// <summary>
        /// The fields follow the four-part GUID layout, with signed types here. Data4 is an array
        /// reference, so a default UUID has Data4 null, and copying the struct shares the same
        /// array.
        /// </summary>
        public int Data1;
        public Int16 Data2;
        public Int16 Data3;
        public byte[] Data4;
    }
}
