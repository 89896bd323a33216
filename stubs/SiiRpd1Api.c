/* Stand-in for SII's SiiRpd1Api.dll and the RP printer behind it, neither of which can be had here.
 * The printer is a folder whose path is the name given to RpOpenMonPrinterW; README.md lists its files.
 * stubs/SiiRpd1Api.targets builds this file into SiiRpd1Api.dll.so, the name .NET loads on Linux. */
#include <iconv.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

enum
{
    SUCCESS = 0, ERR_TYPE = -10, ERR_OPENED = -20, ERR_NO_TARGET = -40, ERR_HANDLE = -60, ERR_TIMEOUT = -70,
    ERR_PARAM = -90, ERR_NOT_SUPPORT = -100, ERR_OFFLINE = -110, ERR_WITHOUT_CB = -130, ERR_EXIST = -210,
    ERR_NOT_FOUND = -220, ERR_LOCKED = -1000, ERR_UNLOCKED = -1010
};

#define CHECK(call) do { int32_t errval = (call); if (errval != SUCCESS) return errval; } while (0)

static char dir[4096];
static int32_t session, locked, off;
static volatile int watching;
static int (*callback)(uint32_t);
static pthread_t watcher;

/* UTF-16 string from .NET to UTF-8 */
static void narrow(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0, outLeft = size - 1;
    char *in = (char *)text;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    while (text && text[n])
    {
        n++;
    }
    n *= 2;
    iconv(cd, &in, &n, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
}

static FILE *openFile(const char *name, const char *mode)
{
    char path[8192];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return fopen(path, mode);
}

static void removeFile(const char *name)
{
    char path[8192];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    remove(path);
}

static void writeFile(const char *name, const char *mode, const void *data, size_t length)
{
    FILE *f = openFile(name, mode);
    fwrite(data, 1, length, f);
    fclose(f);
}

/* appends the whole of an open file to received; -1 when there is none */
static int sendFile(FILE *in)
{
    char buffer[4096];
    size_t n;
    if (!in)
    {
        return -1;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
    {
        writeFile("received", "ab", buffer, n);
    }
    fclose(in);
    return 0;
}

/* fscanf on a file of the printer; -1 when there is none */
static int scan(const char *name, const char *format, ...)
{
    va_list args;
    int n = -1;
    FILE *f = openFile(name, "r");
    if (f)
    {
        va_start(args, format);
        n = vfscanf(f, format, args);
        va_end(args);
        fclose(f);
    }
    return n;
}

static int32_t readReply(const char *name, uint32_t *readLength, void *data, uint32_t timeout, int32_t readFlag)
{
    FILE *f;
    uint32_t waited;
    if (!readFlag || !data || *readLength == 0)
    {
        *readLength = 0;
        return SUCCESS;
    }
    for (waited = 0; !(f = openFile(name, "rb")); waited += 10)
    {
        if (waited >= timeout)
        {
            return ERR_TIMEOUT;
        }
        usleep(10000);
    }
    *readLength = fread(data, 1, *readLength, f);
    fclose(f);
    removeFile(name);
    return SUCCESS;
}

static int32_t check(int32_t sessionId)
{
    return sessionId == 0 || sessionId != session ? ERR_HANDLE : SUCCESS;
}

/* for calls that send or read data */
static int32_t checkOnline(int32_t sessionId)
{
    CHECK(check(sessionId));
    return off ? ERR_OFFLINE : SUCCESS;
}

static uint32_t status(void)
{
    long value = 0;
    scan("status", "%li", &value);
    return off ? 0x80000000u : (uint32_t)value;
}

static void *watch(void *arg)
{
    uint32_t last = status(), now;
    callback(last);
    while (watching)
    {
        usleep(100000);
        if ((now = status()) != last)
        {
            callback(last = now);
        }
    }
    return arg;
}

static void stopWatch(void)
{
    watching = 0;
    pthread_join(watcher, NULL);
    callback = NULL;
}

int32_t RpOpenMonPrinterW(int32_t type, const uint16_t *printerName)
{
    char name[sizeof dir];
    struct stat st;
    if (type != 2)
    {
        return ERR_TYPE;
    }
    narrow(printerName, name, sizeof name);
    if (stat(name, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return ERR_NO_TARGET;
    }
    if (session != 0)
    {
        return ERR_OPENED;
    }
    snprintf(dir, sizeof dir, "%s", name);
    return session = 1;
}

int32_t RpCloseMonPrinter(int32_t sessionId)
{
    CHECK(check(sessionId));
    if (callback)
    {
        stopWatch();
    }
    session = locked = off = 0;
    return SUCCESS;
}

int32_t RpLockPrinter(int32_t sessionId, uint32_t timeout)
{
    CHECK(check(sessionId));
    if (locked)
    {
        return ERR_LOCKED;
    }
    locked = 1;
    return SUCCESS;
}

int32_t RpUnlockPrinter(int32_t sessionId)
{
    CHECK(check(sessionId));
    if (!locked)
    {
        return ERR_UNLOCKED;
    }
    locked = 0;
    return SUCCESS;
}

int32_t RpDirectIOEx(int32_t sessionId, uint32_t writeLength, const void *cmd, uint32_t *readLength, void *data,
    uint32_t timeout, int32_t readFlag, uint8_t option)
{
    CHECK(checkOnline(sessionId));
    if (cmd)
    {
        writeFile("received", "ab", cmd, writeLength);
    }
    return readReply("reply", readLength, data, timeout, readFlag);
}

int32_t RpResetPrinter(int32_t sessionId)
{
    CHECK(checkOnline(sessionId));
    removeFile("reply");
    return SUCCESS;
}

int32_t RpGetStatus(int32_t sessionId, uint32_t *statusWord)
{
    CHECK(check(sessionId));
    *statusWord = status();
    return SUCCESS;
}

int32_t RpSetStatusBackFunction(int32_t sessionId, int (*callbackStatus)(uint32_t))
{
    CHECK(check(sessionId));
    if (callback)
    {
        return ERR_EXIST;
    }
    callback = callbackStatus;
    watching = 1;
    pthread_create(&watcher, NULL, watch, NULL);
    return SUCCESS;
}

int32_t RpCancelStatusBack(int32_t sessionId)
{
    CHECK(check(sessionId));
    if (!callback)
    {
        return ERR_WITHOUT_CB;
    }
    stopWatch();
    return SUCCESS;
}

int32_t RpPowerOff(int32_t sessionId)
{
    CHECK(check(sessionId));
    off = 1;
    return SUCCESS;
}

int32_t RpGetCounter(int32_t sessionId, uint16_t index, int32_t *data)
{
    char name[32];
    CHECK(checkOnline(sessionId));
    snprintf(name, sizeof name, "counter.%u", index);
    return scan(name, "%d", data) < 0 ? ERR_PARAM : SUCCESS;
}

int32_t RpResetCounter(int32_t sessionId, uint16_t index)
{
    char name[32];
    int32_t value;
    CHECK(checkOnline(sessionId));
    snprintf(name, sizeof name, "counter.%u", index);
    if (scan(name, "%d", &value) < 0)
    {
        return ERR_PARAM;
    }
    writeFile(name, "w", "0", 1);
    return SUCCESS;
}

int32_t RpGetType(int32_t sessionId, uint8_t *typeId, uint8_t *font, uint8_t *exrom, uint8_t *special)
{
    CHECK(checkOnline(sessionId));
    return scan("type", "%hhu %hhu %hhu %hhu", typeId, font, exrom, special) < 0 ? ERR_NOT_SUPPORT : SUCCESS;
}

int32_t RpGetPrnCapability(int32_t sessionId, uint8_t id, uint8_t *readLength, void *data)
{
    char name[32];
    FILE *f;
    CHECK(checkOnline(sessionId));
    snprintf(name, sizeof name, "capability.%u", id);
    if (!(f = openFile(name, "rb")))
    {
        return ERR_PARAM;
    }
    *readLength = fread(data, 1, *readLength, f);
    fclose(f);
    return SUCCESS;
}

int32_t RpOpenDrawer(int32_t sessionId, uint8_t drawer, uint8_t pulse)
{
    uint8_t cmd[5] = { 0x1B, 0x70, drawer - 1, pulse * 50, pulse * 50 };
    CHECK(checkOnline(sessionId));
    if (drawer < 1 || drawer > 2 || pulse < 1 || pulse > 8)
    {
        return ERR_PARAM;
    }
    writeFile("received", "ab", cmd, sizeof cmd);
    return SUCCESS;
}

int32_t RpSendDataFileW(int32_t sessionId, const uint16_t *fileName)
{
    char name[8192];
    CHECK(checkOnline(sessionId));
    narrow(fileName, name, sizeof name);
    return sendFile(fopen(name, "rb")) < 0 ? ERR_PARAM : SUCCESS;
}

int32_t RpDirectSendReadW(int32_t sessionId, const uint16_t *cmdName, const uint16_t *readType,
    uint32_t *readLength, void *data, uint32_t timeout, int32_t readFlag)
{
    char name[4096];
    CHECK(checkOnline(sessionId));
    narrow(cmdName, name, sizeof name);
    if (sendFile(openFile(name, "rb")) < 0)
    {
        return ERR_NOT_FOUND;
    }
    narrow(readType, name, sizeof name);
    return readReply(name, readLength, data, timeout, readFlag);
}

int32_t RpGetProperty(int32_t sessionId, void *devmode, uint8_t id, void *data, uint32_t *size)
{
    char name[32];
    long length;
    int32_t errval = SUCCESS;
    FILE *f;
    CHECK(checkOnline(sessionId));
    snprintf(name, sizeof name, "property.%u", id);
    if (!(f = openFile(name, "rb")))
    {
        return ERR_PARAM;
    }
    fseek(f, 0, SEEK_END);
    length = ftell(f);
    rewind(f);
    if (!data)
    {
        *size = length;
    }
    else if (*size < length)
    {
        errval = ERR_PARAM;
    }
    else
    {
        *size = fread(data, 1, length, f);
    }
    fclose(f);
    return errval;
}

int32_t RpSetProperty(int32_t sessionId, void *devmode, uint8_t id, const void *data, uint32_t *size)
{
    char name[32];
    CHECK(checkOnline(sessionId));
    snprintf(name, sizeof name, "property.%u", id);
    writeFile(name, "wb", data, *size);
    return SUCCESS;
}
