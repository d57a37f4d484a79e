/*
 * Chooses the CMS content type for an asset type and derivative.
 */
using System;

namespace Galvera
{
    public interface IGalveraContentTypeLookup
    {
        Type GetType(string assetType, string derivative);
    }
}
