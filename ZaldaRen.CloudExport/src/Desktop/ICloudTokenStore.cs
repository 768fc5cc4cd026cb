using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Desktop;


/// <summary>Keeps an account's tokens between runs.</summary>
public interface ICloudTokenStore
{
    void Save(string accountId, StorageTokens tokens);

    /// <summary>
    /// Called across runs, so tokens must survive a restart to avoid a new sign-in.
    /// </summary>
    StorageTokens Read(string accountId);

    void Delete(string accountId);
}
