/*
 * Turns a product price tier into a quantity-range caption and a dollar price caption, both
 * computed once in the constructor and fixed for the instance.
 */
using OblaRo.Web.Contracts.V1.Catalog;

namespace OblaRo.ViewModels.Designations;

public class PriceTierViewModel : ItemViewModel<ProductPriceTierDto>
{
    public PriceTierViewModel(ProductPriceTierDto item, IViewModelContext ctx)
        : base(item, ctx)
    {
        QuantityCaption = GetQuantityCaption(item);
        PriceCaption = GetPriceCaption(item);
    }

    public string QuantityCaption { get; }
    public string PriceCaption { get; }

    /// <summary>
    /// A minimum of 0 is shown as 1, e.g. QtyMin 0 and QtyMax 9 give "1 – 9", and QtyMin 1000 with
    /// no maximum gives "1,000+" under a comma-grouping culture.
    /// </summary>
    private static string GetQuantityCaption(ProductPriceTierDto item)
    {
        var qtyMin = item.QtyMin.ToString("N0");
        if (qtyMin == "0") qtyMin = "1";
        if (item.QtyMax.HasValue)
        {
            qtyMin += $" – {(int)item.QtyMax.Value:N0}";
        }
        else
        {
            qtyMin += "+";
        }
        return qtyMin;
    }

    private static string GetPriceCaption(ProductPriceTierDto item)
    {
        var amount = item.Amount;
        // Cents are shown only for a fractional part of at least 0.01: 12.50 gives "$12.50", while
        // 12.00 and 12.004 give "$12".
        var price = amount - (int)amount >= 0.01m ? amount.ToString("N2") : amount.ToString("N0");
        return "$" + price;
    }
}
