/*
 * Stand-in for the PMS105 controller and its native SDK (TCP102_SDK.dll).
 *
 * It exports one plain C function for every [DllImport] of PMS105CL.API; PMS105CL.dll.config maps
 * the decorated entry points onto these names. The structs below follow API.cs field for field,
 * with the natural C alignment that .NET sequential marshalling uses too.
 *
 * Uploads: InitDll listens on 127.0.0.1:8008 (env TCP102_STUB_PORT overrides the port) for text
 * lines, each standing for one controller upload; the line fills the message struct and the
 * callback registered with InitCallBack is called with it. Every line is answered "OK" or
 * "ERR <reason>". Several connections and many lines per connection are served.
 *
 *   IO      <ip> <seq> <io_data> <changed>          32-bit hex; bit n is SDK.IO_DATA[n]
 *                                                    (byte k of IO_Data = bits 8k..8k+7)
 *   CARD    <ip> <seq> <reader> <cardId>            cardId decimal
 *   ICREAD  <ip> <seq> <reader> <state> <cardId> <sector> [<sector data hex, up to 48 bytes>]
 *   ICWRITE <ip> <seq> <reader> <state> <cardId> <sector>
 *   ICENTER <ip> <seq> <reader> <cardId> <cardType> <enterTime>
 *   ICEXIT  <ip> <seq> <reader> <cardId> <cardType> <enterTime> <exitTime>
 *   IDREC   <ip> <seq> <seqNum> <cardId> <cardType> <enterTime>
 *   BARCODE <ip> <seq> <text to the end of the line, up to 128 bytes>
 *   RS232   <ip> <seq> <com> <data hex, up to 128 bytes>
 *
 * Times are the 7 raw bytes as 14 hex digits (e.g. 20240101123000). Card ids travel as four
 * bytes, lowest byte first, as Dispenser reads them back.
 *
 * Commands: every command sent to a controller is appended as one line to the log file named by
 * env TCP102_STUB_LOG, else tcp102_stub.log in the working folder, and answers OK. ReadIO answers
 * the last IO state uploaded for that controller (all zero before the first IO line).
 */
#include <arpa/inet.h>
#include <errno.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

enum {
    ERR_OK = 0, ERR_PARAMETER = 1, ERR_GET_SOCKET = 4, ERR_OPEN_PORT = 5, ERR_LISTEN_PORT = 6,
    ERR_START_SERVER = 7, ERR_CTR_EXE_CMD_FAIL = 12
};

#define DEFAULT_PORT 8008
#define DLL_VERSION 120

/* ---- structs of API.cs ---- */

typedef struct {
    uint8_t TermIP[4];
    uint8_t Gatewate[4];
    uint8_t SubNetMask[4];
    uint8_t ServerIP[4];
    uint8_t Wg1WorkMode;
    uint8_t Wg2WorkMode;
    uint8_t Com1WorkMode;
    uint8_t Com2WorkMode;
    uint16_t TerPort;
    uint16_t PCPort;
} STRUCT_SYS_CONFIG_INFO;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderID;
    uint8_t ReadState;
    uint8_t CardID[4];
    uint8_t SectorNum;
    uint8_t SectorData[48];
} IC_CARD_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderID;
    uint8_t CardID[4];
} CARD_NUMBER_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderID;
    uint8_t WriteState;
    uint8_t CardID[4];
    uint8_t SectorNum;
} WRITE_IC_RETURN;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderNum;
    uint8_t DataLen;
    uint8_t RevData[128];
} RS232_RECEIVED_DATA_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderID;
    uint8_t CardID[4];
    uint8_t CardType;
    uint8_t EnterTime[7];
} ENTERED_IC_CARD_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t ReaderID;
    uint8_t CardID[4];
    uint8_t CardType;
    uint8_t EnterTime[7];
    uint8_t ExitTime[7];
} EXITED_IC_CARD_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t Seq_Num;
    uint8_t CardID[4];
    uint8_t CardType;
    uint8_t EnterTime[7];
} ID_CARD_RECORD_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t DataLen;
    uint8_t BarData[128];
} BAR_CODE_MSG;

typedef struct {
    uint8_t ControllerIP[4];
    uint8_t CommandSeq;
    uint8_t IO_Data[4];
    uint8_t ChangeBitBytes[4];
} IO_STATE_MSG;

typedef struct {
    uint16_t Year;
    uint8_t Month;
    uint8_t Date;
    uint8_t Hour;
    uint8_t Minute;
    uint8_t Second;
} STRUCT_SET_TIME;

typedef struct {
    uint8_t ReaderNum;
    uint8_t SectorNum;
    uint8_t Key[6];
} STRUCT_RD_IC;

typedef struct {
    uint8_t ReaderNum;
    uint32_t CardID;
    uint8_t SectorNum;
    uint8_t Key[6];
    uint8_t Block0Data[16];
    uint8_t Block1Data[16];
    uint8_t Block2Data[16];
} STRUCT_WR_IC;

typedef struct {
    uint8_t Translen;
    uint8_t TransData[128];
} STRUCT_RS485_TRANS;

typedef struct {
    uint8_t ComNumber;
    uint8_t TransDataLen;
    uint8_t *TransDataBuff;
} STRUCT_RS232_TRANS;

typedef struct {
    uint8_t DisDataLen;
    uint8_t DisData[128];
} STRUCT_LED_DISPLAY;

typedef struct {
    uint8_t VoiceNum;
    uint8_t VoiceBuff[32];
} STRUCT_PLAY_VOICE;

typedef struct {
    uint8_t CarType;
    uint16_t Charge;
} STRUCT_PLAY_CHARGE;

typedef struct {
    uint16_t Year;
    uint8_t Month;
    uint8_t Day;
} STRUCT_PLAY_PERIOD;

typedef struct {
    uint8_t IOStateData1;
    uint8_t IOStateData2;
    uint8_t IOStateData3;
    uint8_t IOStateData4;
} STRUCT_IO_STATE;

typedef struct {
    uint16_t Sequence;
    uint32_t CardID;
    uint8_t CardType;
    uint16_t StopEffectTimeYear;
    uint8_t StopEffectTimeMonth;
    uint8_t StopEffectTimeDay;
    uint8_t PlateNo[12];
} STRUCT_CARD_LIST;

typedef void (*cb_fn)(uint32_t dwUser, void *msg);

typedef struct {
    cb_fn ReadedCardNumber;
    cb_fn ReadedICCard;
    cb_fn WriteICReturn;
    cb_fn EnteredICCard;
    cb_fn ExitedICCard;
    cb_fn CtrUploadIDRecord;
    cb_fn CtrUploadBarCode;
    cb_fn CtrUploadIOState;
    cb_fn CtrUploadRS232Data;
} CALLBACK_FUN;

/* ---- state ---- */

#define MAX_CTRS 64
#define MAX_CARDS 1024
#define MAX_CLIENTS 64

typedef struct {
    uint8_t ip[4];
    int has_io;
    uint8_t io[4];
    int has_config;
    STRUCT_SYS_CONFIG_INFO config;
} controller_t;

typedef struct {
    uint8_t ip[4];
    STRUCT_CARD_LIST card;
} card_entry_t;

static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t upload_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t clients_done = PTHREAD_COND_INITIALIZER;

static controller_t controllers[MAX_CTRS];
static int n_controllers;
static card_entry_t cards[MAX_CARDS];
static int n_cards;

static CALLBACK_FUN callbacks;
static uint32_t user_value;

static int listen_fd = -1;
static int running;
static pthread_t accept_thread;
static int client_fds[MAX_CLIENTS];
static int n_clients;
static __thread int is_client_thread;

/* ---- helpers ---- */

static int parse_ip(const char *s, uint8_t out[4])
{
    struct in_addr a;
    if (s == NULL || inet_pton(AF_INET, s, &a) != 1)
        return 0;
    memcpy(out, &a.s_addr, 4);
    return 1;
}

/* The controller record of that address, created when create is set; state_lock held. */
static controller_t *find_controller(const uint8_t ip[4], int create)
{
    int i;
    for (i = 0; i < n_controllers; i++)
        if (memcmp(controllers[i].ip, ip, 4) == 0)
            return &controllers[i];
    if (!create || n_controllers == MAX_CTRS)
        return NULL;
    memset(&controllers[n_controllers], 0, sizeof(controller_t));
    memcpy(controllers[n_controllers].ip, ip, 4);
    return &controllers[n_controllers++];
}

static void put_card_id(uint8_t out[4], uint32_t id)
{
    out[0] = id & 0xFF;
    out[1] = (id >> 8) & 0xFF;
    out[2] = (id >> 16) & 0xFF;
    out[3] = (id >> 24) & 0xFF;
}

/* Reads up to max bytes from hex text; returns the count, -1 on a bad digit or odd length. */
static int parse_hex(const char *s, uint8_t *out, int max)
{
    int n = 0;
    size_t len = strlen(s);
    if (len % 2 != 0 || (int)(len / 2) > max)
        return -1;
    for (; *s; s += 2) {
        unsigned v;
        char pair[3] = { s[0], s[1], 0 };
        char *end;
        v = (unsigned)strtoul(pair, &end, 16);
        if (*end != 0)
            return -1;
        out[n++] = (uint8_t)v;
    }
    return n;
}

static int parse_uint(const char *s, unsigned long max, unsigned long *out)
{
    char *end;
    if (s == NULL || *s == 0 || *s == '-')
        return 0;
    errno = 0;
    *out = strtoul(s, &end, 10);
    return *end == 0 && errno == 0 && *out <= max;
}

static void hex_text(char *dst, const uint8_t *src, int len)
{
    int i;
    for (i = 0; i < len; i++)
        sprintf(dst + 2 * i, "%02X", src[i]);
    dst[2 * len] = 0;
}

/* Printable ASCII as is, a backslash doubled, any other byte as \xHH. */
static void escaped_text(char *dst, const uint8_t *src, int len)
{
    int i;
    for (i = 0; i < len; i++) {
        if (src[i] == '\\') {
            *dst++ = '\\';
            *dst++ = '\\';
        } else if (src[i] >= 0x20 && src[i] < 0x7F) {
            *dst++ = (char)src[i];
        } else {
            dst += sprintf(dst, "\\x%02X", src[i]);
        }
    }
    *dst = 0;
}

static const char *ip_or_dash(const char *ip)
{
    return ip != NULL ? ip : "-";
}

static void log_line(const char *fmt, ...) __attribute__((format(printf, 1, 2)));

static void log_line(const char *fmt, ...)
{
    const char *path = getenv("TCP102_STUB_LOG");
    FILE *f;
    va_list ap;
    if (path == NULL || *path == 0)
        path = "tcp102_stub.log";
    pthread_mutex_lock(&log_lock);
    f = fopen(path, "a");
    if (f != NULL) {
        va_start(ap, fmt);
        vfprintf(f, fmt, ap);
        va_end(ap);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&log_lock);
}

/* ---- uploads ---- */

#define MAX_TOKENS 10

/* Handles one upload line; returns NULL when the callback was called, else the reason. */
/* Hands a filled upload message to the callback registered in that slot. */
static const char *fire(cb_fn *slot, uint32_t user, void *msg)
{
    cb_fn fn;
    pthread_mutex_lock(&state_lock);
    fn = *slot;
    pthread_mutex_unlock(&state_lock);
    if (fn == NULL)
        return "no callback";
    fn(user, msg);
    return NULL;
}

static const char *handle_line(char *line)
{
    char *tok[MAX_TOKENS];
    char *rest = NULL;
    int n = 0;
    char *p = line;
    uint8_t ip[4];
    unsigned long seq, a, b, c, d;
    uint32_t user;

    /* Split into words; BARCODE keeps the text after its third word as it is. */
    while (n < MAX_TOKENS) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (*p == 0)
            break;
        if (n == 3 && strcmp(tok[0], "BARCODE") == 0) {
            rest = p;
            break;
        }
        tok[n++] = p;
        while (*p && *p != ' ' && *p != '\t')
            p++;
        if (*p)
            *p++ = 0;
    }
    if (n < 3)
        return "too few fields";
    if (!parse_ip(tok[1], ip))
        return "bad controller ip";
    if (!parse_uint(tok[2], 255, &seq))
        return "bad seq";

    pthread_mutex_lock(&state_lock);
    user = user_value;
    pthread_mutex_unlock(&state_lock);

    if (strcmp(tok[0], "IO") == 0) {
        IO_STATE_MSG m;
        uint32_t io, changed;
        char *e1, *e2;
        controller_t *ctr;
        if (n != 5)
            return "IO <ip> <seq> <io_data hex> <changed hex>";
        io = (uint32_t)strtoul(tok[3], &e1, 16);
        changed = (uint32_t)strtoul(tok[4], &e2, 16);
        if (*e1 || *e2)
            return "bad hex";
        memset(&m, 0, sizeof m);
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        put_card_id(m.IO_Data, io);
        put_card_id(m.ChangeBitBytes, changed);
        pthread_mutex_lock(&state_lock);
        ctr = find_controller(ip, 1);
        if (ctr != NULL) {
            ctr->has_io = 1;
            memcpy(ctr->io, m.IO_Data, 4);
        }
        pthread_mutex_unlock(&state_lock);
        return fire(&callbacks.CtrUploadIOState, user, &m);
    } else if (strcmp(tok[0], "CARD") == 0) {
        CARD_NUMBER_MSG m;
        if (n != 5 || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 0xFFFFFFFFUL, &b))
            return "CARD <ip> <seq> <reader> <cardId>";
        memset(&m, 0, sizeof m);
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderID = (uint8_t)a;
        put_card_id(m.CardID, (uint32_t)b);
        return fire(&callbacks.ReadedCardNumber, user, &m);
    } else if (strcmp(tok[0], "ICREAD") == 0) {
        IC_CARD_MSG m;
        if ((n != 7 && n != 8) || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 255, &b)
            || !parse_uint(tok[5], 0xFFFFFFFFUL, &c) || !parse_uint(tok[6], 255, &d))
            return "ICREAD <ip> <seq> <reader> <state> <cardId> <sector> [<data hex>]";
        memset(&m, 0, sizeof m);
        if (n == 8 && parse_hex(tok[7], m.SectorData, 48) < 0)
            return "bad sector data hex";
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderID = (uint8_t)a;
        m.ReadState = (uint8_t)b;
        put_card_id(m.CardID, (uint32_t)c);
        m.SectorNum = (uint8_t)d;
        return fire(&callbacks.ReadedICCard, user, &m);
    } else if (strcmp(tok[0], "ICWRITE") == 0) {
        WRITE_IC_RETURN m;
        if (n != 7 || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 255, &b)
            || !parse_uint(tok[5], 0xFFFFFFFFUL, &c) || !parse_uint(tok[6], 255, &d))
            return "ICWRITE <ip> <seq> <reader> <state> <cardId> <sector>";
        memset(&m, 0, sizeof m);
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderID = (uint8_t)a;
        m.WriteState = (uint8_t)b;
        put_card_id(m.CardID, (uint32_t)c);
        m.SectorNum = (uint8_t)d;
        return fire(&callbacks.WriteICReturn, user, &m);
    } else if (strcmp(tok[0], "ICENTER") == 0) {
        ENTERED_IC_CARD_MSG m;
        memset(&m, 0, sizeof m);
        if (n != 7 || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 0xFFFFFFFFUL, &b)
            || !parse_uint(tok[5], 255, &c) || parse_hex(tok[6], m.EnterTime, 7) != 7)
            return "ICENTER <ip> <seq> <reader> <cardId> <cardType> <enterTime 14 hex>";
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderID = (uint8_t)a;
        put_card_id(m.CardID, (uint32_t)b);
        m.CardType = (uint8_t)c;
        return fire(&callbacks.EnteredICCard, user, &m);
    } else if (strcmp(tok[0], "ICEXIT") == 0) {
        EXITED_IC_CARD_MSG m;
        memset(&m, 0, sizeof m);
        if (n != 8 || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 0xFFFFFFFFUL, &b)
            || !parse_uint(tok[5], 255, &c) || parse_hex(tok[6], m.EnterTime, 7) != 7
            || parse_hex(tok[7], m.ExitTime, 7) != 7)
            return "ICEXIT <ip> <seq> <reader> <cardId> <cardType> <enterTime> <exitTime>";
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderID = (uint8_t)a;
        put_card_id(m.CardID, (uint32_t)b);
        m.CardType = (uint8_t)c;
        return fire(&callbacks.ExitedICCard, user, &m);
    } else if (strcmp(tok[0], "IDREC") == 0) {
        ID_CARD_RECORD_MSG m;
        memset(&m, 0, sizeof m);
        if (n != 7 || !parse_uint(tok[3], 255, &a) || !parse_uint(tok[4], 0xFFFFFFFFUL, &b)
            || !parse_uint(tok[5], 255, &c) || parse_hex(tok[6], m.EnterTime, 7) != 7)
            return "IDREC <ip> <seq> <seqNum> <cardId> <cardType> <enterTime 14 hex>";
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.Seq_Num = (uint8_t)a;
        put_card_id(m.CardID, (uint32_t)b);
        m.CardType = (uint8_t)c;
        return fire(&callbacks.CtrUploadIDRecord, user, &m);
    } else if (strcmp(tok[0], "BARCODE") == 0) {
        BAR_CODE_MSG m;
        size_t len;
        if (n != 3 || rest == NULL)
            return "BARCODE <ip> <seq> <text>";
        len = strlen(rest);
        if (len > sizeof m.BarData)
            return "bar code longer than 128 bytes";
        memset(&m, 0, sizeof m);
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.DataLen = (uint8_t)len;
        memcpy(m.BarData, rest, len);
        return fire(&callbacks.CtrUploadBarCode, user, &m);
    } else if (strcmp(tok[0], "RS232") == 0) {
        RS232_RECEIVED_DATA_MSG m;
        int len;
        memset(&m, 0, sizeof m);
        if (n != 5 || !parse_uint(tok[3], 255, &a)
            || (len = parse_hex(tok[4], m.RevData, sizeof m.RevData)) < 0)
            return "RS232 <ip> <seq> <com> <data hex, up to 128 bytes>";
        memcpy(m.ControllerIP, ip, 4);
        m.CommandSeq = (uint8_t)seq;
        m.ReaderNum = (uint8_t)a;
        m.DataLen = (uint8_t)len;
        return fire(&callbacks.CtrUploadRS232Data, user, &m);
    } else {
        return "unknown upload kind";
    }
}

static void answer(int fd, const char *reason)
{
    char buf[160];
    int len;
    if (reason == NULL)
        len = snprintf(buf, sizeof buf, "OK\n");
    else
        len = snprintf(buf, sizeof buf, "ERR %s\n", reason);
    send(fd, buf, (size_t)len, MSG_NOSIGNAL);
}

static void *client_main(void *arg)
{
    int fd = (int)(intptr_t)arg;
    char buf[1024];
    size_t used = 0;
    int i;

    is_client_thread = 1;
    for (;;) {
        ssize_t got = recv(fd, buf + used, sizeof buf - 1 - used, 0);
        char *start, *nl;
        if (got <= 0)
            break;
        used += (size_t)got;
        buf[used] = 0;
        start = buf;
        while ((nl = memchr(start, '\n', used - (size_t)(start - buf))) != NULL) {
            *nl = 0;
            if (nl > start && nl[-1] == '\r')
                nl[-1] = 0;
            if (*start != 0) {
                const char *reason;
                int live;
                pthread_mutex_lock(&upload_lock);
                pthread_mutex_lock(&state_lock);
                live = running;
                pthread_mutex_unlock(&state_lock);
                reason = live ? handle_line(start) : "stopped";
                pthread_mutex_unlock(&upload_lock);
                answer(fd, reason);
            }
            start = nl + 1;
        }
        used -= (size_t)(start - buf);
        memmove(buf, start, used);
        if (used == sizeof buf - 1) {
            answer(fd, "line too long");
            used = 0;
        }
    }

    pthread_mutex_lock(&state_lock);
    for (i = 0; i < n_clients; i++) {
        if (client_fds[i] == fd) {
            client_fds[i] = client_fds[--n_clients];
            break;
        }
    }
    close(fd);
    pthread_cond_broadcast(&clients_done);
    pthread_mutex_unlock(&state_lock);
    return NULL;
}

static void *accept_main(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_t t;
        int fd = accept(listen_fd, NULL, NULL);
        if (fd < 0) {
            if (errno == EINTR || errno == ECONNABORTED)
                continue;
            break;
        }
        pthread_mutex_lock(&state_lock);
        if (!running || n_clients == MAX_CLIENTS) {
            pthread_mutex_unlock(&state_lock);
            close(fd);
            continue;
        }
        client_fds[n_clients++] = fd;
        if (pthread_create(&t, NULL, client_main, (void *)(intptr_t)fd) != 0) {
            client_fds[--n_clients] = -1;
            close(fd);
        } else {
            pthread_detach(t);
        }
        pthread_mutex_unlock(&state_lock);
    }
    return NULL;
}

/* ---- SDK functions ---- */

uint8_t tcp102_init_dll(uint32_t dwUser, const char *termIp)
{
    struct sockaddr_in addr;
    const char *env = getenv("TCP102_STUB_PORT");
    int port = env != NULL && *env ? atoi(env) : DEFAULT_PORT;
    int fd, one = 1;
    uint8_t ret = ERR_OK;

    (void)termIp;
    pthread_mutex_lock(&state_lock);
    user_value = dwUser;
    if (running)
        goto done;
    fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) {
        ret = ERR_GET_SOCKET;
        goto done;
    }
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)port);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        close(fd);
        ret = ERR_OPEN_PORT;
        goto done;
    }
    if (listen(fd, 16) != 0) {
        close(fd);
        ret = ERR_LISTEN_PORT;
        goto done;
    }
    listen_fd = fd;
    if (pthread_create(&accept_thread, NULL, accept_main, NULL) != 0) {
        listen_fd = -1;
        close(fd);
        ret = ERR_START_SERVER;
        goto done;
    }
    running = 1;
done:
    pthread_mutex_unlock(&state_lock);
    return ret;
}

uint8_t tcp102_init_callback(uint32_t dwUser, const CALLBACK_FUN *p_call_back)
{
    if (p_call_back == NULL)
        return ERR_PARAMETER;
    pthread_mutex_lock(&state_lock);
    user_value = dwUser;
    callbacks = *p_call_back;
    pthread_mutex_unlock(&state_lock);
    return ERR_OK;
}

uint8_t tcp102_dll_exit(void)
{
    struct timespec until;
    int i;

    pthread_mutex_lock(&state_lock);
    if (!running) {
        pthread_mutex_unlock(&state_lock);
        return ERR_OK;
    }
    running = 0;
    pthread_mutex_unlock(&state_lock);

    shutdown(listen_fd, SHUT_RDWR);
    pthread_join(accept_thread, NULL);
    close(listen_fd);
    listen_fd = -1;

    /* Ends the open connections and waits (a few seconds at most) for their threads; a
       callback that calls this from a connection thread does not wait for itself. */
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 3;
    pthread_mutex_lock(&state_lock);
    for (i = 0; i < n_clients; i++)
        shutdown(client_fds[i], SHUT_RDWR);
    while (n_clients > (is_client_thread ? 1 : 0))
        if (pthread_cond_timedwait(&clients_done, &state_lock, &until) == ETIMEDOUT)
            break;
    pthread_mutex_unlock(&state_lock);
    return ERR_OK;
}

uint8_t tcp102_get_host_ip(char *host_ip, const char *termIP)
{
    struct ifaddrs *list, *it;
    uint8_t term[4];
    int found = 0;

    if (host_ip == NULL)
        return ERR_PARAMETER;
    strcpy(host_ip, "0.0.0.0");
    if (!parse_ip(termIP, term))
        return ERR_PARAMETER;
    if (getifaddrs(&list) != 0)
        return ERR_OK;
    for (it = list; it != NULL && !found; it = it->ifa_next) {
        struct sockaddr_in *sin = (struct sockaddr_in *)it->ifa_addr;
        const uint8_t *a;
        if (sin == NULL || sin->sin_family != AF_INET)
            continue;
        a = (const uint8_t *)&sin->sin_addr.s_addr;
        if (memcmp(a, term, 3) == 0) {
            inet_ntop(AF_INET, &sin->sin_addr, host_ip, 16);
            found = 1;
        }
    }
    freeifaddrs(list);
    return ERR_OK;
}

uint8_t tcp102_get_dll_version(uint32_t *version)
{
    if (version == NULL)
        return ERR_PARAMETER;
    *version = DLL_VERSION;
    return ERR_OK;
}

uint8_t tcp102_reset_controller(const char *ctr_ip, uint32_t sequence, uint32_t time_out)
{
    (void)time_out;
    log_line("ResetController %s seq=%u", ip_or_dash(ctr_ip), sequence);
    return ERR_OK;
}

/* The managed buffer holds 13 bytes: the text and its terminating zero fit in it. */
uint8_t tcp102_read_controller_version(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t *ver_data)
{
    static const char version[] = "PMS105 V1.20";
    (void)time_out;
    if (ver_data == NULL)
        return ERR_PARAMETER;
    memcpy(ver_data, version, sizeof version);
    log_line("ReadControllerVersion %s seq=%u version=%s", ip_or_dash(ctr_ip), sequence, version);
    return ERR_OK;
}

static void config_text(char *dst, const STRUCT_SYS_CONFIG_INFO *c)
{
    sprintf(dst, "term_ip=%u.%u.%u.%u gateway=%u.%u.%u.%u mask=%u.%u.%u.%u server_ip=%u.%u.%u.%u"
            " wg1=%u wg2=%u com1=%u com2=%u ter_port=%u pc_port=%u",
            c->TermIP[0], c->TermIP[1], c->TermIP[2], c->TermIP[3],
            c->Gatewate[0], c->Gatewate[1], c->Gatewate[2], c->Gatewate[3],
            c->SubNetMask[0], c->SubNetMask[1], c->SubNetMask[2], c->SubNetMask[3],
            c->ServerIP[0], c->ServerIP[1], c->ServerIP[2], c->ServerIP[3],
            c->Wg1WorkMode, c->Wg2WorkMode, c->Com1WorkMode, c->Com2WorkMode, c->TerPort, c->PCPort);
}

uint8_t tcp102_download_config_info(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_SYS_CONFIG_INFO *config)
{
    uint8_t ip[4];
    char text[256];
    controller_t *ctr;
    (void)time_out;
    if (config == NULL)
        return ERR_PARAMETER;
    if (parse_ip(ctr_ip, ip)) {
        pthread_mutex_lock(&state_lock);
        ctr = find_controller(ip, 1);
        if (ctr != NULL) {
            ctr->has_config = 1;
            ctr->config = *config;
        }
        pthread_mutex_unlock(&state_lock);
    }
    config_text(text, config);
    log_line("DownLoadConfigInfo %s seq=%u %s", ip_or_dash(ctr_ip), sequence, text);
    return ERR_OK;
}

/* The config last downloaded to that controller; else its address on a /24 with gateway .1,
   this machine's address in that subnet as server, and the SDK port. */
uint8_t tcp102_read_config_info(const char *term_ip, STRUCT_SYS_CONFIG_INFO *config)
{
    uint8_t ip[4] = { 0, 0, 0, 0 };
    char text[256];
    char host[16];
    controller_t *ctr;
    int known = 0;
    if (config == NULL)
        return ERR_PARAMETER;
    memset(config, 0, sizeof *config);
    if (parse_ip(term_ip, ip)) {
        pthread_mutex_lock(&state_lock);
        ctr = find_controller(ip, 0);
        if (ctr != NULL && ctr->has_config) {
            *config = ctr->config;
            known = 1;
        }
        pthread_mutex_unlock(&state_lock);
    }
    if (!known) {
        memcpy(config->TermIP, ip, 4);
        memcpy(config->Gatewate, ip, 3);
        config->Gatewate[3] = 1;
        memset(config->SubNetMask, 255, 3);
        if (term_ip != NULL && tcp102_get_host_ip(host, term_ip) == ERR_OK)
            parse_ip(host, config->ServerIP);
        config->TerPort = DEFAULT_PORT;
        config->PCPort = DEFAULT_PORT;
    }
    config_text(text, config);
    log_line("ReadConfigInfo %s %s", ip_or_dash(term_ip), text);
    return ERR_OK;
}

uint8_t tcp102_set_time(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_SET_TIME *t)
{
    (void)time_out;
    if (t == NULL)
        return ERR_PARAMETER;
    log_line("SetTime %s seq=%u time=%04u-%02u-%02u %02u:%02u:%02u", ip_or_dash(ctr_ip), sequence,
             t->Year, t->Month, t->Date, t->Hour, t->Minute, t->Second);
    return ERR_OK;
}

uint8_t tcp102_read_ic_card(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_RD_IC *rd)
{
    char key[13];
    (void)time_out;
    if (rd == NULL)
        return ERR_PARAMETER;
    hex_text(key, rd->Key, 6);
    log_line("ReadICCard %s seq=%u reader=%u sector=%u key=%s", ip_or_dash(ctr_ip), sequence,
             rd->ReaderNum, rd->SectorNum, key);
    return ERR_OK;
}

uint8_t tcp102_write_ic_card(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_WR_IC *wr)
{
    char key[13], b0[33], b1[33], b2[33];
    (void)time_out;
    if (wr == NULL)
        return ERR_PARAMETER;
    hex_text(key, wr->Key, 6);
    hex_text(b0, wr->Block0Data, 16);
    hex_text(b1, wr->Block1Data, 16);
    hex_text(b2, wr->Block2Data, 16);
    log_line("WriteICCard %s seq=%u reader=%u card=%u sector=%u key=%s block0=%s block1=%s block2=%s",
             ip_or_dash(ctr_ip), sequence, wr->ReaderNum, wr->CardID, wr->SectorNum, key, b0, b1, b2);
    return ERR_OK;
}

uint8_t tcp102_led_display(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_LED_DISPLAY *led)
{
    char text[128 * 4 + 1];
    int len;
    (void)time_out;
    if (led == NULL)
        return ERR_PARAMETER;
    len = led->DisDataLen > 128 ? 128 : led->DisDataLen;
    escaped_text(text, led->DisData, len);
    log_line("LedDisplay %s seq=%u len=%u text=%s", ip_or_dash(ctr_ip), sequence, led->DisDataLen, text);
    return ERR_OK;
}

uint8_t tcp102_play_voice(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_PLAY_VOICE *voice)
{
    char list[32 * 4 + 1];
    char *p = list;
    int i, num;
    (void)time_out;
    if (voice == NULL)
        return ERR_PARAMETER;
    num = voice->VoiceNum > 32 ? 32 : voice->VoiceNum;
    *p = 0;
    for (i = 0; i < num; i++)
        p += sprintf(p, i == 0 ? "%u" : ",%u", voice->VoiceBuff[i]);
    log_line("PlayVoice %s seq=%u voices=%s", ip_or_dash(ctr_ip), sequence, list);
    return ERR_OK;
}

uint8_t tcp102_play_charge(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_PLAY_CHARGE *charge)
{
    (void)time_out;
    if (charge == NULL)
        return ERR_PARAMETER;
    log_line("PlayCharge %s seq=%u car_type=%u charge=%u", ip_or_dash(ctr_ip), sequence,
             charge->CarType, charge->Charge);
    return ERR_OK;
}

uint8_t tcp102_play_period(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_PLAY_PERIOD *period)
{
    (void)time_out;
    if (period == NULL)
        return ERR_PARAMETER;
    log_line("PlayPeriod %s seq=%u date=%04u-%02u-%02u", ip_or_dash(ctr_ip), sequence,
             period->Year, period->Month, period->Day);
    return ERR_OK;
}

uint8_t tcp102_play_period_days(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint16_t days)
{
    (void)time_out;
    log_line("PlayPeriodDays %s seq=%u days=%u", ip_or_dash(ctr_ip), sequence, days);
    return ERR_OK;
}

uint8_t tcp102_rs485_transmit(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_RS485_TRANS *trans)
{
    char text[128 * 4 + 1];
    int len;
    (void)time_out;
    if (trans == NULL)
        return ERR_PARAMETER;
    len = trans->Translen > 128 ? 128 : trans->Translen;
    escaped_text(text, trans->TransData, len);
    log_line("RS485Transmit %s seq=%u len=%u data=%s", ip_or_dash(ctr_ip), sequence, trans->Translen, text);
    return ERR_OK;
}

uint8_t tcp102_rs232_transmit(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_RS232_TRANS *trans)
{
    char data[255 * 2 + 1];
    (void)time_out;
    if (trans == NULL || (trans->TransDataLen > 0 && trans->TransDataBuff == NULL))
        return ERR_PARAMETER;
    hex_text(data, trans->TransDataBuff, trans->TransDataLen);
    log_line("RS232Transmit %s seq=%u com=%u len=%u data=%s", ip_or_dash(ctr_ip), sequence,
             trans->ComNumber, trans->TransDataLen, data);
    return ERR_OK;
}

uint8_t tcp102_card_dispenser_control(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t cmd)
{
    (void)time_out;
    log_line("CardDispenserControl %s seq=%u cmd=0x%02X", ip_or_dash(ctr_ip), sequence, cmd);
    return ERR_OK;
}

uint8_t tcp102_card_collector_control(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t cmd)
{
    (void)time_out;
    log_line("CardCollectorControl %s seq=%u cmd=0x%02X", ip_or_dash(ctr_ip), sequence, cmd);
    return ERR_OK;
}

uint8_t tcp102_enable_take_card_button(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t value)
{
    (void)time_out;
    log_line("EnableTakeCardButton %s seq=%u value=%u", ip_or_dash(ctr_ip), sequence, value);
    return ERR_OK;
}

uint8_t tcp102_write_io(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t io_data)
{
    (void)time_out;
    log_line("WriteIO %s seq=%u io_data=0x%02X", ip_or_dash(ctr_ip), sequence, io_data);
    return ERR_OK;
}

uint8_t tcp102_read_io(const char *ctr_ip, uint32_t sequence, uint32_t time_out, STRUCT_IO_STATE *io_state)
{
    uint8_t ip[4];
    uint8_t io[4] = { 0, 0, 0, 0 };
    controller_t *ctr;
    (void)time_out;
    if (io_state == NULL)
        return ERR_PARAMETER;
    if (parse_ip(ctr_ip, ip)) {
        pthread_mutex_lock(&state_lock);
        ctr = find_controller(ip, 0);
        if (ctr != NULL && ctr->has_io)
            memcpy(io, ctr->io, 4);
        pthread_mutex_unlock(&state_lock);
    }
    io_state->IOStateData1 = io[0];
    io_state->IOStateData2 = io[1];
    io_state->IOStateData3 = io[2];
    io_state->IOStateData4 = io[3];
    log_line("ReadIO %s seq=%u io_data=%02X%02X%02X%02X", ip_or_dash(ctr_ip), sequence,
             io[3], io[2], io[1], io[0]);
    return ERR_OK;
}

uint8_t tcp102_light_control(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t light_cmd)
{
    (void)time_out;
    log_line("LightControl %s seq=%u light_cmd=%u", ip_or_dash(ctr_ip), sequence, light_cmd);
    return ERR_OK;
}

uint8_t tcp102_barrier_control(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t barrier_cmd)
{
    (void)time_out;
    log_line("BarrierControl %s seq=%u barrier_cmd=%u", ip_or_dash(ctr_ip), sequence, barrier_cmd);
    return ERR_OK;
}

uint8_t tcp102_relay_control(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint8_t relay_cmd)
{
    (void)time_out;
    log_line("RelayControl %s seq=%u relay_cmd=0x%02X", ip_or_dash(ctr_ip), sequence, relay_cmd);
    return ERR_OK;
}

static void card_text(char *dst, const STRUCT_CARD_LIST *c)
{
    char plate[12 * 4 + 1];
    int len = 0;
    while (len < 12 && c->PlateNo[len] != 0)
        len++;
    escaped_text(plate, c->PlateNo, len);
    sprintf(dst, "list_seq=%u card=%u type=%u stop=%04u-%02u-%02u plate=%s", c->Sequence, c->CardID,
            c->CardType, c->StopEffectTimeYear, c->StopEffectTimeMonth, c->StopEffectTimeDay, plate);
}

/* Keeps the entry in that controller's list, replacing one with the same list sequence. */
uint8_t tcp102_load_card_list(const char *ctr_ip, uint32_t sequence, uint32_t time_out, const STRUCT_CARD_LIST *card)
{
    uint8_t ip[4];
    char text[160];
    int i;
    uint8_t ret = ERR_OK;
    (void)time_out;
    if (card == NULL || !parse_ip(ctr_ip, ip))
        return ERR_PARAMETER;
    pthread_mutex_lock(&state_lock);
    for (i = 0; i < n_cards; i++)
        if (memcmp(cards[i].ip, ip, 4) == 0 && cards[i].card.Sequence == card->Sequence)
            break;
    if (i == n_cards && n_cards == MAX_CARDS) {
        ret = ERR_CTR_EXE_CMD_FAIL;
    } else {
        if (i == n_cards)
            n_cards++;
        memcpy(cards[i].ip, ip, 4);
        cards[i].card = *card;
    }
    pthread_mutex_unlock(&state_lock);
    card_text(text, card);
    log_line("LoadCardList %s seq=%u %s", ctr_ip, sequence, text);
    return ret;
}

uint8_t tcp102_clear_card_list(const char *ctr_ip, uint32_t sequence, uint32_t time_out)
{
    uint8_t ip[4];
    int i;
    (void)time_out;
    if (parse_ip(ctr_ip, ip)) {
        pthread_mutex_lock(&state_lock);
        for (i = 0; i < n_cards;) {
            if (memcmp(cards[i].ip, ip, 4) == 0)
                cards[i] = cards[--n_cards];
            else
                i++;
        }
        pthread_mutex_unlock(&state_lock);
    }
    log_line("ClearCardList %s seq=%u", ip_or_dash(ctr_ip), sequence);
    return ERR_OK;
}

uint8_t tcp102_clear_record_list(const char *ctr_ip, uint32_t sequence, uint32_t time_out)
{
    (void)time_out;
    log_line("ClearRecordList %s seq=%u", ip_or_dash(ctr_ip), sequence);
    return ERR_OK;
}

/* Answers the entry loaded with that list sequence; a controller without it fails the command. */
uint8_t tcp102_read_card_list(const char *ctr_ip, uint32_t sequence, uint32_t time_out, uint16_t list_seq, STRUCT_CARD_LIST *card)
{
    uint8_t ip[4];
    char text[160];
    int i, found = 0;
    (void)time_out;
    if (card == NULL || !parse_ip(ctr_ip, ip))
        return ERR_PARAMETER;
    pthread_mutex_lock(&state_lock);
    for (i = 0; i < n_cards; i++) {
        if (memcmp(cards[i].ip, ip, 4) == 0 && cards[i].card.Sequence == list_seq) {
            *card = cards[i].card;
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&state_lock);
    if (found) {
        card_text(text, card);
        log_line("ReadCardList %s seq=%u %s", ctr_ip, sequence, text);
        return ERR_OK;
    }
    log_line("ReadCardList %s seq=%u list_seq=%u none", ctr_ip, sequence, list_seq);
    return ERR_CTR_EXE_CMD_FAIL;
}
