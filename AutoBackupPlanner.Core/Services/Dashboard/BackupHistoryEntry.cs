/*
 * One line of the backup history that the window writes to the activity log after an operation
 * such as a cleanup: when it happened, whether it succeeded, what it did, where, and the errors
 * joined in one text (empty when there were none).
 */
namespace AutoBackupPlanner.Core.Services.Dashboard;

public sealed record BackupHistoryEntry(DateTimeOffset Timestamp, bool Success, string Message, string Destination, string Errors);
