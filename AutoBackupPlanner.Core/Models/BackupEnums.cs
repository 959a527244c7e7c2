/*
 * Holds the enumerations of the backup planner's data. Their numbers are stored in the JSON files
 * and bound to combo box indexes, so members keep their order.
 */
namespace AutoBackupPlanner.Core.Models;

public enum BackupSourceKind { Directory, File }

public enum AppTheme { Dark, Light }

public enum FtpEncryption { None, Explicit, Implicit }

public enum ProfilePersonType { NaturalPerson, LegalEntity }

/// <summary>
/// The profile page's document combo lists "Nenhum" first, so each member sits at its index − 1.
/// </summary>
public enum ProfileDocumentType { Rg, Cpf, Cnpj, Passport, VoterRegistration, Cnh }

public enum BackupLogLevel { Information, Success, Warning, Error }

public enum BackupExecutionStatus { Queued, Running, Success, Incomplete, Failed, Cancelled }
