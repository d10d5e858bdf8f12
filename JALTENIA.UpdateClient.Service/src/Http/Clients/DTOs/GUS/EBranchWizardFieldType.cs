/*
 * Kinds of input field for a branch wizard, with explicit numeric values.
 */
namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;

public enum EBranchWizardFieldType
{
  Unknown = 0,
  String = 1,
  Integer = 2,
  Boolean = 3,
  ConnectionString = 4,
  File = 5,
  Directory = 6
}
