/*
 * Converts an entry's stored price details into flat Price models. GetPrices resolves the entry's
 * numeric id to a content link through ReferenceConverter, lists that link's prices from
 * IPriceDetailService and maps each one with GetPrice.
 */
using EPiServer.Core;
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Pricing;
using System.Collections.Generic;
using System.Linq;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;

namespace EPiServer.Integration.Construction
{
    public class PriceModelFactory
    {
        private readonly IPriceDetailService _priceDetailService;
        private readonly ReferenceConverter _referenceConverter;

        public PriceModelFactory(IPriceDetailService priceDetailService, ReferenceConverter referenceConverter)
        {
            _priceDetailService = priceDetailService;
            _referenceConverter = referenceConverter;
        }

        public List<Price> GetPrices(Entry entry)
        {
            // CatalogEntryId is converted with content type CatalogEntry and 0 as the last
            // argument; the price service is then queried by the resulting link.
            var entryLink = _referenceConverter.GetContentLink(entry.CatalogEntryId, CatalogContentType.CatalogEntry, 0);
            var prices = _priceDetailService.List(entryLink);

            return prices.Select(GetPrice).ToList();
        }

        public Price GetPrice(IPriceDetailValue price)
        {
            // Nested library values are flattened: the currency code and amount come from
            // UnitPrice, the market from MarketId.Value, and PriceTypeId is stored as its
            // ToString() text.
            var model = new Price()
                      {
                          ApplicationId = price.CatalogKey.ApplicationId,
                          CatalogEntryCode = price.CatalogKey.CatalogEntryCode,
                          CurrencyCode = price.UnitPrice.Currency.CurrencyCode,
                          MarketId = price.MarketId.Value,
                          MinQuantity = price.MinQuantity,
                          PriceCode = price.CustomerPricing.PriceCode,
                          PriceTypeId = price.CustomerPricing.PriceTypeId.ToString(),
                          PriceValueId = price.PriceValueId,
                          UnitPrice = price.UnitPrice.Amount,
                          ValidFrom = price.ValidFrom,
                          ValidUntil = price.ValidUntil
                      };
            return model;
        }

    }
}
