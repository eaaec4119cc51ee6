/*
 * Uint-backed flag enums for URL history and cache handling, plus a cache-clean option.
 */
namespace SyviZa
{
    public enum AddurlFlag : uint
    {
        ADDURL_ADDTOHISTORYANDCACHE = 0,
        ADDURL_ADDTOCACHE = 1
    }


    public enum Staturlflags : uint
    {
        STATURLFLAG_ISCACHED = 0x00000001,
        STATURLFLAG_ISTOPLEVEL = 0x00000002 
    }


    public enum StaturlQueryflags : uint
    {
        /// <summary>
        /// Query flags use bits 16 to 19 and status flags use bits 0 to 1, so both can be combined
        /// in one uint.
        /// </summary>
        STATURL_QUERYFLAG_ISCACHED = 0x00010000,
        STATURL_QUERYFLAG_NOURL = 0x00020000,
        STATURL_QUERYFLAG_NOTITLE = 0x00040000,
        STATURL_QUERYFLAG_TOPLEVEL = 0x00080000
    }
}

namespace SyviZa.InternetExplorerCleaner
{
    public enum CacheCleanOption
    {
        OTHER,
        COOKIES
    }
}
