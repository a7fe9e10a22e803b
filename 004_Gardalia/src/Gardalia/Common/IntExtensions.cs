using System.Linq;

namespace Gardalia.Common
{
    public static class IntExtensions
    {
        const int RESELLER_BRANDID = 10000;

        /// <summary>
        /// Convenience method to determine if a brandid came from a reseller account
        /// </summary>
        /// <param name="brandid">Value that is ReferrerBrandProperty.dsId</param>
        /// <returns>True if it is a reseller brandid, False otherwise</returns>
        public static bool IsResellerBrand(this int brandid)
        {
          
            // Strictly greater than, so 10000 itself is not a reseller brand.
            return brandid > RESELLER_BRANDID;
              
                
            
        }
    }
}
