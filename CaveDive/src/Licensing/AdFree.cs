/*
 * Decides whether adverts show. The constructor picks a single source: the Store add-on when the
 * app comes from the Store, otherwise a key licence when the shop is open or a folder or service
 * is given, otherwise none. RefreshAsync, a Store purchase and key activation all end in Set,
 * which raises Changed only when the answer flips.
 */
using System.Windows;
using CaveDive.Licensing;

namespace CaveDive.Licensing;

/// <summary>
/// Whether this copy of the game is ad-free: one place for the rule that any way of
/// paying—the Store, or a bought key—removes the adverts, and one event to say so.
/// </summary>
sealed class AdFree
{
    readonly AppLicence? licence;
    readonly StoreAddOn? store;
    /// <summary>
    /// With "--ads" given, every refresh shows adverts whatever is owned.
    /// </summary>
    readonly bool forced = App.Args.Contains("--ads");

    /// <summary>
    /// Starts true, so no adverts appear before the first refresh says otherwise.
    /// </summary>
    public bool Removed { get; private set; } = true;

    public AdFree(string? licenceFolder = null, string? licenceService = null)
    {
        // A change reported by the Store starts a refresh without waiting for it.
        if (StoreAddOn.IsFromStore) { store = new(); store.Changed += () => _ = RefreshAsync(); }
        else if (AppLicence.ShopOpen || licenceFolder != null || licenceService != null)
            licence = new(licenceFolder, licenceService);
    }

    public bool CanBuy => store != null || licence != null;
    public bool FromStore => store != null;
    public event Action? Changed;

    /// <summary>
    /// What the licence has to tell the player, or null when there is nothing to say.
    /// Read after RefreshAsync.
    /// </summary>
    public string? Notice => licence?.Notice;

    /// <summary>Asks the Store or the licence whether ad-free is owned.</summary>
    public async Task RefreshAsync()
    {
        bool removed;
        if (forced) removed = false;
        else if (store != null) removed = await store.OwnedAsync() == true;
        else if (licence != null)
        {
            removed = licence.IsOwned;
            // The check-in is started but not awaited, so the result rests on IsOwned alone.
            if (removed) licence.CheckInAsync();
        }
        else removed = true;   // no way to buy, so nothing to show
        Set(removed);
    }

    /// <summary>
    /// Gives null when there is no Store add-on.
    /// </summary>
    public Task<string?> PriceAsync() => store?.PriceAsync() ?? Task.FromResult<string?>(null);

    public async Task<string> BuyFromStoreAsync(Window owner)
    {
        // Without the Store there is nothing to buy, so the message is empty.
        if (store == null) return "";
        var (bought, message) = await store.PurchaseAsync(owner);
        if (bought) Set(true);
        return message;
    }

    public async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        if (licence == null) return (false, "");
        var r = await licence.ActivateAsync(key);
        if (r.Ok) Set(true);
        return (r.Ok, r.Message);
    }

    void Set(bool removed)
    {
        // Repeating the same answer raises no Changed event.
        if (removed == Removed) return;
        Removed = removed; BravoTra.Diagnostics.AppLog.Info(removed ? "Ads: removed" : "Ads: shown"); Changed?.Invoke();
    }
}
