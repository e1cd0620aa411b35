/*
 * The ad-free add-on of the Store copy, through Windows.Services.Store: whether it is owned, what
 * it costs, and buying it in the Store's own dialog over the game's window. The Store reports
 * licence changes, which are passed on through Changed.
 */
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;
using BravoTra.Diagnostics;

namespace CaveDive.Licensing;

sealed class StoreAddOn
{
    /// <summary>The add-on's Store ID.</summary>
    const string AddOnId = "STORE_ADDON_ID";

    readonly StoreContext context = StoreContext.GetDefault();

    /// <summary>A packaged install is a Store install.</summary>
    public static bool IsFromStore => OperatingSystem.IsWindows() && UpdateCheck.IsPackaged();

    public StoreAddOn() { context.OfflineLicensesChanged += (_, _) => Changed?.Invoke(); }

    public event Action? Changed;

    /// <summary>Whether the add-on is owned; null when the Store can't say.</summary>
    public async Task<bool?> OwnedAsync()
    {
        try
        {
            var licence = await context.GetAppLicenseAsync();
            if (licence == null) return null;
            return licence.AddOnLicenses.Values.Any(l => l.IsActive && l.SkuStoreId.StartsWith(AddOnId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) { AppLog.Warn("The Store didn't say whether the add-on is owned", e); return null; }
    }

    public async Task<string?> PriceAsync() => (await Product())?.Price.FormattedPrice;

    /// <summary>Buys the add-on in the Store's dialog, owned by the given window.</summary>
    public async Task<(bool, string)> PurchaseAsync(Window owner)
    {
        if (await Product() is not { } product) return (false, "The Store couldn't find the add-on right now. Try again later.");
        try
        {
            WinRT.Interop.InitializeWithWindow.Initialize(context, new WindowInteropHelper(owner).Handle);
            var result = await product.RequestPurchaseAsync();
            AppLog.Info($"Store purchase: {result.Status}");
            return result.Status switch
            {
                StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased => (true, "Thank you! The ads are gone."),
                StorePurchaseStatus.NotPurchased => (false, "Nothing was bought."),
                StorePurchaseStatus.NetworkError => (false, "The Store couldn't be reached. Check your connection and try again."),
                _ => (false, "The Store couldn't finish the purchase. Try again later."),
            };
        }
        catch (Exception e) { AppLog.Warn("Store purchase failed", e); return (false, "The Store couldn't finish the purchase. Try again later."); }
    }

    async Task<StoreProduct?> Product()
    {
        try
        {
            var found = await context.GetStoreProductsAsync(["Durable"], [AddOnId]);
            return found.Products.TryGetValue(AddOnId, out var product) ? product : null;
        }
        catch (Exception e) { AppLog.Warn("The Store didn't list the add-on", e); return null; }
    }
}
