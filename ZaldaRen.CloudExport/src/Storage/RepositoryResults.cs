/*
 * String names for kinds of storage entry, and the two outcomes of filing one document.
 */
namespace ZaldaRen.CloudExport.Storage;



public static class StorageEntryKinds
{
    public const string Site = "site";
    public const string Library = "library";
    public const string Drive = "drive";
    public const string Folder = "folder";
}




public enum FilingOutcome { Filed, AlreadyThere }
