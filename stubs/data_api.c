/*
 * Stand-in for the native data-collection library data_api.dll, which this machine lacks.
 * It keeps its state in the process and records what it collects as tab-separated lines in
 * <dir>/data_api.log (NULL written as an empty field, each line flushed at once). The client
 * signature lives in <dir>/clientsign. Return codes are those of DATA_RET.
 */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define DATA_SUCESS 0
#define DATA_RE_INIT 101
#define DATA_DIR 102
#define DATA_LACK_INFO 103
#define DATA_NEED_INIT 105
#define DATA_NEED_BASE_INFO 106

#define TEXT(s) ((s) ? (s) : "")

static FILE *log_file;
static int has_base_info;
static char sign_path[4096];

static int make_dir(const char *dir)
{
    char path[4096];
    size_t i;
    struct stat st;

    if (strlen(dir) >= sizeof(path))
        return -1;
    strcpy(path, dir);
    for (i = 1; path[i]; i++)
    {
        if (path[i] == '/')
        {
            path[i] = 0;
            if (mkdir(path, 0755) != 0 && errno != EEXIST)
                return -1;
            path[i] = '/';
        }
    }
    if (mkdir(path, 0755) != 0 && errno != EEXIST)
        return -1;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode) ? 0 : -1;
}

static void make_clientsign(void)
{
    unsigned char bytes[16];
    FILE *f = fopen(sign_path, "r");
    FILE *random;

    if (f)
    {
        fclose(f);
        return;
    }
    random = fopen("/dev/urandom", "rb");
    if (!random)
        return;
    if (fread(bytes, 1, sizeof(bytes), random) == sizeof(bytes) && (f = fopen(sign_path, "w")))
    {
        fprintf(f, "{%02X%02X%02X%02X-%02X%02X-%02X%02X-%02X%02X-%02X%02X%02X%02X%02X%02X}",
                bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7],
                bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
        fclose(f);
    }
    fclose(random);
}

int data_init(const char *dir, const char *brand)
{
    char log_path[4096];

    if (log_file)
        return DATA_RE_INIT;
    if (!dir || !*dir || make_dir(dir) != 0)
        return DATA_DIR;
    snprintf(log_path, sizeof(log_path), "%s/data_api.log", dir);
    snprintf(sign_path, sizeof(sign_path), "%s/clientsign", dir);
    log_file = fopen(log_path, "a");
    if (!log_file)
        return DATA_DIR;
    fprintf(log_file, "init\t%s\n", TEXT(brand));
    fflush(log_file);
    make_clientsign();
    return DATA_SUCESS;
}

int data_base_info(const char *trackid, int pid, const char *pver, int tzone, const char *ip,
                   const char *lang, const char *os_name, const char *os_ver, int os_bit,
                   const char *os_lang, int install_time, const char *psource, const char *uid)
{
    if (!log_file)
        return DATA_NEED_INIT;
    if (!trackid || !*trackid)
        return DATA_LACK_INFO;
    fprintf(log_file, "base\t%s\t%d\t%s\t%d\t%s\t%s\t%s\t%s\t%d\t%s\t%d\t%s\t%s\n",
            trackid, pid, TEXT(pver), tzone, TEXT(ip), TEXT(lang), TEXT(os_name), TEXT(os_ver),
            os_bit, TEXT(os_lang), install_time, TEXT(psource), TEXT(uid));
    fflush(log_file);
    has_base_info = 1;
    return DATA_SUCESS;
}

int data_base_ext(const char *key, const char *value)
{
    if (!log_file)
        return DATA_NEED_INIT;
    if (!has_base_info)
        return DATA_NEED_BASE_INFO;
    fprintf(log_file, "ext\t%s\t%s\n", TEXT(key), TEXT(value));
    fflush(log_file);
    return DATA_SUCESS;
}

void data_event(const char *type, const char *action, const char *label, int value)
{
    if (!log_file || !has_base_info)
        return;
    fprintf(log_file, "event\t%s\t%s\t%s\t%d\n", TEXT(type), TEXT(action), TEXT(label), value);
    fflush(log_file);
}

void get_clientsign(char *out, int len, int original)
{
    FILE *f;
    size_t n = 0;

    (void)original;
    if (!out || len <= 0)
        return;
    if (log_file && (f = fopen(sign_path, "r")))
    {
        n = fread(out, 1, (size_t)len - 1, f);
        fclose(f);
    }
    out[n] = 0;
}

void data_stop(void)
{
    if (!log_file)
        return;
    fprintf(log_file, "stop\n");
    fclose(log_file);
    log_file = NULL;
    has_base_info = 0;
}
