/*
 * File formats a branch wizard can target, with explicit numeric values.
 */
namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;

public enum EBranchWizardFileFormat
{
  Unknown = 0,
  Json = 1,
  Ini = 2,
  Yaml = 3,
  Custom = 4
}
