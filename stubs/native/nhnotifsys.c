/* Stands in for NhNotifSys.dll, the vendor's system-info library: the vendor ids of the
 * machine's hardware, read from the stand-in folder's "vendors" file ("|"-separated). */
#include "standin.h"
#include <stdlib.h>

EXPORT wchar16 *System_GetVendorIds(void)
{
    char *p = standin_path("vendors", NULL), *line = read_line(p, 0);
    free(p);
    wchar16 *r = utf8_to_u16(line ? line : ""); /* "" rather than NULL: the caller splits it */
    free(line);
    return r;
}
