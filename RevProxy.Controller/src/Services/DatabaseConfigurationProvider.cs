/*
 * Exposes rows from the system settings store as configuration keys of the form Category:Key and
 * reloads them when the store signals a change. The source only builds a provider around the store
 * factory. Load resolves the store, reads every row synchronously, replaces Data, and subscribes
 * to the store's reload token, so each change runs Load and then OnReload.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace RevProxy.Controller.Services;

public sealed class DatabaseConfigurationSource : IConfigurationSource
{
    private readonly Func<SystemSettingsStore> _storeAccessor;

    public DatabaseConfigurationSource(Func<SystemSettingsStore> storeAccessor)
    {
        _storeAccessor = storeAccessor;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new DatabaseConfigurationProvider(_storeAccessor);
    }
}

public sealed class DatabaseConfigurationProvider : ConfigurationProvider, IDisposable
{
    private readonly Func<SystemSettingsStore> _storeAccessor;
    private IDisposable? _reloadRegistration;

    public DatabaseConfigurationProvider(Func<SystemSettingsStore> storeAccessor)
    {
        _storeAccessor = storeAccessor;
    }

    public override void Load()
    {
        SystemSettingsStore store;
        try
        {
            // If the factory throws InvalidOperationException, configuration is left empty and no
            // reload subscription is made, so later store changes are not picked up.
            store = _storeAccessor();
        }
        catch (InvalidOperationException)
        {
            Data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        System.Collections.Generic.IReadOnlyList<Data.SystemSettingEntity> entities;
        try
        {
            // Load is synchronous, so the async read is blocked on. Any failure here also leaves
            // configuration empty and unsubscribed.
            entities = store.GetAllAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
            Data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        Dictionary<string, string?> data = new(StringComparer.OrdinalIgnoreCase);
        foreach (Data.SystemSettingEntity entity in entities)
        {
            // With Category "Proxy" and Key "Timeout" the key is "Proxy:Timeout"; an empty Key
            // maps to "Proxy" alone. Keys that repeat ignoring case keep the last row's value.
            string key = string.IsNullOrEmpty(entity.Key)
                ? entity.Category
                : entity.Category + ":" + entity.Key;
            data[key] = entity.ValueJson;
        }

        Data = data;

        // The previous registration is disposed first, so repeated loads from change callbacks do
        // not stack subscriptions.
        _reloadRegistration?.Dispose();
        _reloadRegistration = ChangeToken.OnChange(() => store.GetReloadToken(), OnStoreChanged);
    }

    private void OnStoreChanged()
    {
        // Load runs before OnReload so that listeners notified of the reload read the new Data.
        Load();
        OnReload();
    }

    public void Dispose()
    {
        _reloadRegistration?.Dispose();
    }
}
