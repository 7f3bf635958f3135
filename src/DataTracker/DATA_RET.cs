/*
 * Named result codes for the native data-collection calls. DataTracker casts DATA_SUCESS to int to
 * check the integer that the base-info call returns.
 */
namespace Syromex.DrFone.Common.DataTracker
{
    public enum DATA_RET : int
    {
        /// <summary>
        /// Zero is the only success value. The other codes fall into three groups: 101 to 107, 201
        /// to 210, and 301.
        /// </summary>
        DATA_SUCESS = 0,
        DATA_RE_INIT = 101,
        DATA_DIR = 102,
        DATA_LACK_INFO = 103,
        DATA_INVALID_SEG = 104,
        DATA_NEED_INIT = 105,
        DATA_NEED_BASE_INFO = 106,
        DATA_BASE_EXT = 107,
        DATA_THREAD = 201,
        DATA_MEM = 202,
        DATA_FILE = 203,
        DATA_SERVER_RET = 204,
        DATA_NET = 205,
        DATA_ANA_CNF = 206,
        DATA_NOT_READY = 207,
        DATA_FULL = 208,
        DATA_OFF = 209,
        DATA_EXCEPT = 210,
        DATA_ERR = 301,
    }
}
