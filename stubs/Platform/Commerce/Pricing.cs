// Stand-in for the host platform's currency, market, money and price detail service: in-memory price store.
namespace Mediachase.Commerce
{
    public class Currency
    {
        public Currency(string currencyCode)
        {
            CurrencyCode = currencyCode;
        }

        public string CurrencyCode { get; }

        public static explicit operator Currency(string currencyCode) => new Currency(currencyCode);

        public override string ToString() => CurrencyCode;
    }

    public class MarketId
    {
        public MarketId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public struct Money
    {
        public Money(decimal amount, Currency currency)
        {
            Amount = amount;
            Currency = currency;
        }

        public decimal Amount { get; }

        public Currency Currency { get; }

        public override string ToString() => $"{Amount} {Currency}".TrimEnd();
    }
}

namespace Mediachase.Commerce.Pricing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EPiServer.Core;
    using Mediachase.Commerce.Catalog;

    public enum PriceType
    {
        AllCustomers,
        CustomerPriceGroup,
        UserName,
        PriceGroup
    }

    public class CustomerPricing
    {
        public CustomerPricing(PriceType priceTypeId, string priceCode)
        {
            PriceTypeId = priceTypeId;
            PriceCode = priceCode;
        }

        public PriceType PriceTypeId { get; }

        public string PriceCode { get; }
    }

    public interface IPriceDetailValue
    {
        long PriceValueId { get; }
        CatalogKey CatalogKey { get; }
        MarketId MarketId { get; }
        CustomerPricing CustomerPricing { get; }
        Money UnitPrice { get; }
        decimal MinQuantity { get; }
        DateTime ValidFrom { get; }
        DateTime? ValidUntil { get; }
    }

    public class PriceDetailValue : IPriceDetailValue
    {
        public PriceDetailValue()
        {
        }

        public PriceDetailValue(IPriceDetailValue s)
        {
            PriceValueId = s.PriceValueId; CatalogKey = s.CatalogKey; MarketId = s.MarketId; CustomerPricing = s.CustomerPricing;
            UnitPrice = s.UnitPrice; MinQuantity = s.MinQuantity; ValidFrom = s.ValidFrom; ValidUntil = s.ValidUntil;
        }

        public long PriceValueId { get; set; }
        public CatalogKey CatalogKey { get; set; }
        public MarketId MarketId { get; set; }
        public CustomerPricing CustomerPricing { get; set; }
        public Money UnitPrice { get; set; }
        public decimal MinQuantity { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidUntil { get; set; }
    }

    public interface IPriceDetailService
    {
        IList<IPriceDetailValue> List(ContentReference catalogContentLink);
        IPriceDetailValue Get(long priceValueId);
        IList<IPriceDetailValue> Save(IEnumerable<IPriceDetailValue> priceValues);
        void Delete(IEnumerable<long> priceValueIds);
    }

    // One store per application domain; prices are kept as copies keyed by PriceValueId.
    public class InMemoryPriceDetailService : IPriceDetailService
    {
        /// <summary>
        /// Prices live only in this static dictionary, so they are lost when the process ends and
        /// new ids restart at 1, whereas the platform's price detail service persists them in the
        /// commerce database.
        /// </summary>
        private static readonly Dictionary<long, PriceDetailValue> _prices = new Dictionary<long, PriceDetailValue>();
        private static long _lastId;

        public IList<IPriceDetailValue> List(ContentReference catalogContentLink)
        {
            string code = new CatalogSystem().GetCatalogEntry(catalogContentLink.ID, new Catalog.Managers.CatalogEntryResponseGroup(Catalog.Managers.CatalogEntryResponseGroup.ResponseGroup.CatalogEntryInfo))?.ID;
            lock (_prices)
            {
                return _prices.Values.Where(p => code != null && p.CatalogKey?.CatalogEntryCode == code).OrderBy(p => p.PriceValueId)
                    .Select(p => (IPriceDetailValue)new PriceDetailValue(p)).ToList();
            }
        }

        public IPriceDetailValue Get(long priceValueId)
        {
            lock (_prices)
            {
                return _prices.TryGetValue(priceValueId, out var p) ? new PriceDetailValue(p) : null;
            }
        }

        public IList<IPriceDetailValue> Save(IEnumerable<IPriceDetailValue> priceValues)
        {
            var result = new List<IPriceDetailValue>();
            lock (_prices)
            {
                foreach (var value in priceValues)
                {
                    var copy = new PriceDetailValue(value);
                    if (copy.PriceValueId == 0)
                    {
                        copy.PriceValueId = ++_lastId;
                    }
                    else
                    {
                        _lastId = Math.Max(_lastId, copy.PriceValueId);
                    }
                    _prices[copy.PriceValueId] = copy;
                    result.Add(new PriceDetailValue(copy));
                }
            }
            return result;
        }

        public void Delete(IEnumerable<long> priceValueIds)
        {
            lock (_prices)
            {
                foreach (var id in priceValueIds)
                {
                    _prices.Remove(id);
                }
            }
        }
    }
}
