/*
 * Creates or updates one price detail for a catalog entry from a price model and returns the value
 * as saved by the price detail service.
 */
using System;
using System.Linq;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Pricing;
using static Mediachase.Commerce.Pricing.CustomerPricing;
using EPiServer.Integration.Models.Catalog;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;


namespace EPiServer.Integration.Persistence
{
    internal class PriceModelCommitter
    {
        private readonly IPriceDetailService _priceDetailService;

        public PriceModelCommitter(IPriceDetailService priceDetailService)
        {
            _priceDetailService = priceDetailService;
        }

        public PriceDetailValue SavePrice(Entry entry, Price price)
        {
            PriceType priceType;
            // The parse result is ignored. Text that is neither a PriceType name nor a number
            // leaves priceType at the enum's default value.
            Enum.TryParse(price.PriceTypeId, out priceType);

            PriceDetailValue priceDetailValue = null;

            if (price.PriceValueId.HasValue)
            {
                priceDetailValue = _priceDetailService.Get(price.PriceValueId.Value) as PriceDetailValue;
            }

            // A new value is built when no id is given or the id finds nothing. An existing value
            // keeps its catalog key and market, because only the fields below are overwritten.
            if (priceDetailValue == null)
            {
                priceDetailValue = new PriceDetailValue
                {
                    CatalogKey = new CatalogKey(entry.ApplicationId, entry.ID),
                    MarketId = new MarketId(price.MarketId)
                };
            }

            priceDetailValue.ValidFrom = price.ValidFrom;
            priceDetailValue.CustomerPricing = new CustomerPricing(priceType, price.PriceCode);
            priceDetailValue.MinQuantity = price.MinQuantity;
            priceDetailValue.UnitPrice = new Money(price.UnitPrice, (Currency)price.CurrencyCode);
            priceDetailValue.ValidUntil = price.ValidUntil;

            // Single throws unless the save returns exactly one value.
            return _priceDetailService.Save(new[] { priceDetailValue }).Single() as PriceDetailValue;
        }
    }
}
