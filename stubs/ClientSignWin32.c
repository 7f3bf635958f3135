/*
 * Stand-in for the Win32 signature library ClientSignWin32.dll, which this machine lacks.
 * CreateClientSign writes the machine's id from /etc/machine-id as
 * {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} in upper case and returns 0; when the id can't be read
 * it writes an empty string and returns 1. The caller's buffer holds 250 bytes.
 */
#include <ctype.h>
#include <stdio.h>

int CreateClientSign(char *out)
{
    char id[33];
    int i;
    FILE *f = fopen("/etc/machine-id", "r");
    int found = f && fscanf(f, "%32[0-9a-fA-F]", id) == 1;

    if (f)
        fclose(f);
    for (i = 0; found && id[i]; i++)
        id[i] = (char)toupper((unsigned char)id[i]);
    if (!found || i != 32)
    {
        out[0] = 0;
        return 1;
    }
    sprintf(out, "{%.8s-%.4s-%.4s-%.4s-%.12s}", id, id + 8, id + 12, id + 16, id + 20);
    return 0;
}
