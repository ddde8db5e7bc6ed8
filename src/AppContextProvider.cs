using System.Collections.Generic;
using System.Linq;
using GaldaBex.Boundaries;
using GaldaBex.Products;

namespace GaldaBex
{
    /// <summary>
    /// One context per companion of the known products, kept when this machine has at least one of
    /// its products.
    /// </summary>
    internal class AppContextProvider : IAppContextProvider
    {
        private readonly ISystemInfo _systemInfo;

        public AppContextProvider(ISystemInfo systemInfo)
        {
            _systemInfo = systemInfo;
        }

        public IEnumerable<IAppContext> GetAllAppContexts()
        {
            return KnownProducts.KnownProductList
                .Select(p => p.CompanionId)
                .Distinct()
                .Select(id => new AppContext(id, _systemInfo))
                .Where(ctx => ctx.ProductInfoList.Count > 0)
                .ToList();
        }
    }
}
