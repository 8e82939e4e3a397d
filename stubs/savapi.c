/*
 * Stand-in for the native SAVAPI SDK (savapi.dll), which this machine does not have. Written from
 * how Dalrotia.SavapiNET calls it (src/NativeMethods.cs), built with gcc as an ELF shared library
 * with soname savapi.dll (stubs/NativeStubs.targets).
 *
 * Its engine reads signatures.vdf from the VDF folder: a first line "<vdf version> <yyyyMMdd>",
 * then a signature a line, "<category> <name> <text>", where category is MALWARE (always
 * detected) or one of the detection category tokens below, and text is what a file must hold.
 * It does no licensing: the key file is not read and SAVAPI_OPTION_EXPIRE has no value. The
 * protection cloud and on-access scanning only keep what they are given, check their order and
 * report through the log callback.
 */
#define _GNU_SOURCE
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum status { SUCCESS, BUFFER_TOO_SMALL, NOT_INITIALIZED, INVALID_PARAMETER, FILE_NOT_FOUND, NOT_SUPPORTED };
enum level { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };

#define CATEGORY_COUNT 13

/* Numbered as the Options enum in src/Options.cs; the options before OPT_SAVAPI are settable. */
enum option {
    OPT_ARCHIVE_SCAN, OPT_ARCHIVE_MAX_SIZE, OPT_ARCHIVE_MAX_REC, OPT_ARCHIVE_MAX_RATIO,
    OPT_ARCHIVE_MAX_COUNT, OPT_REPORT_ENCRYPTED_MIME, OPT_MAILBOX_SCAN, OPT_HEUR_MACRO, OPT_HEUR_LEVEL,
    OPT_SCAN_TEMP, OPT_SCAN_TIMEOUT, OPT_REPAIR, OPT_SCAN_MODE, OPT_MIME_SCAN, OPT_PGP_SCAN,
    OPT_SCAN_PROGRESS, OPT_APC_CONNECTION_TIMEOUT,
    OPT_DETECT_FIRST, /* one DETECT option a category, in the order of categories[] */
    OPT_DETECT_ALLTYPES = OPT_DETECT_FIRST + CATEGORY_COUNT,
    OPT_NOTIFY_REPAIR, OPT_NOTIFY_OFFICE, OPT_NOTIFY_OFFICE_MACRO, OPT_NOTIFY_ALERTURL,
    OPT_SAVAPI, OPT_AVE_VERSION, OPT_VDF_VERSION, OPT_VDF_DATE, OPT_VDFSIGCOUNT, OPT_PID, OPT_EXPIRE,
    OPT_SELECTABLE_DETECT, OPT_MALWARE_NAMES_FILE,
    OPT_DESCR_FIRST, /* one DESCR option a category, in the order of categories[] */
    OPT_COUNT = OPT_DESCR_FIRST + CATEGORY_COUNT
};

/* Kind and default of the settable options up to OPT_DETECT_FIRST: b takes 0 or 1, n a number,
 * h a heuristic level from 0 to 3, s any text. The DETECT and NOTIFY options are b, default 0. */
static const char *const settable[OPT_DETECT_FIRST][2] = {
    {"b", "0"}, {"n", "0"}, {"n", "20"}, {"n", "150"}, {"n", "0"}, {"b", "0"}, {"b", "0"},
    {"b", "1"}, {"h", "2"}, {"s", "/tmp"}, {"n", "0"}, {"b", "0"}, {"s", "all"}, {"b", "1"},
    {"b", "0"}, {"b", "0"}, {"n", "10000"}
};

static const char *const categories[CATEGORY_COUNT][2] = {
    {"ADSPY", "Software that shows advertisements or spies on its user"},
    {"APPL", "Application of dubious origin"},
    {"BDC", "Client of a backdoor program"},
    {"DIAL", "Dialer that may call costly numbers"},
    {"GAME", "Game"},
    {"HIDDENEXT", "File that hides its real extension"},
    {"JOKE", "Joke program"},
    {"PCK", "File packed with an unusual runtime packer"},
    {"PHISH", "Phishing content"},
    {"SPR", "Software that may break security or privacy"},
    {"ADWARE", "Adware"},
    {"PFS", "Potentially fraudulent software"},
    {"PUA", "Potentially unwanted application"}
};

struct version { unsigned major, minor, build_major, build_minor; };
static const struct version savapi_version = {4, 2, 0, 17};
static const struct version engine_version = {8, 3, 64, 2};

struct init_properties {
    unsigned program_type, api_major_version, api_minor_version;
    const char *engine_directory, *vdf_directory, *key_file;
};
struct oa_init_data { unsigned scm_pending_time, threads_number; };
struct apc_init_data {
    int scan_mode;
    const char *library_path, *certificate_path;
    unsigned blackout_retries, blackout_timeout;
};
struct instance { char *values[OPT_SAVAPI]; };
struct signature { int category; char *name, *text; }; /* category -1: MALWARE */

typedef void (*log_callback)(int level, const char *message, void *user_data);
typedef int (*oa_callback)(struct instance *instance);

static struct {
    int loaded, count;
    struct signature *signatures;
    char vdf_version[64], vdf_date[16], names_file[PATH_MAX + 32];
} engine;
static struct { log_callback callback; int level; void *user_data; } logger;
static int apc_started;
static struct {
    int initialized, scanning;
    unsigned threads, count;
    struct instance **instances;
    oa_callback uninit;
} oa;

static void report(int level, const char *format, ...)
{
    char message[2048];
    va_list args;

    if (!logger.callback || level < logger.level)
        return;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    logger.callback(level, message, logger.user_data);
}

static int category_of(const char *token)
{
    for (int i = 0; i < CATEGORY_COUNT; i++)
        if (strcmp(token, categories[i][0]) == 0)
            return i;
    return strcmp(token, "MALWARE") == 0 ? -1 : -2;
}

static void free_signatures(struct signature *signatures, int count)
{
    for (int i = 0; i < count; i++) {
        free(signatures[i].name);
        free(signatures[i].text);
    }
    free(signatures);
}

/* Loads <vdf_directory>/signatures.vdf; the engine loaded before stays when it fails. */
static int load_engine(const char *vdf_directory)
{
    char path[PATH_MAX], line[4096], version[64], date[16], category[16], name[256];
    struct signature *signatures = NULL;
    int count = 0, text;
    FILE *file;

    snprintf(path, sizeof path, "%s/signatures.vdf", vdf_directory);
    file = fopen(path, "r");
    if (!file || !fgets(line, sizeof line, file) || sscanf(line, "%63s %15s", version, date) != 2) {
        report(LOG_ERROR, "Cannot load the signature file %s", path);
        if (!file)
            return FILE_NOT_FOUND;
        fclose(file);
        return INVALID_PARAMETER;
    }
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = '\0';
        text = 0;
        if (sscanf(line, "%15s %255s %n", category, name, &text) != 2 || !text || !line[text]
            || category_of(category) == -2)
            continue;
        signatures = realloc(signatures, (count + 1) * sizeof *signatures);
        signatures[count].category = category_of(category);
        signatures[count].name = strdup(name);
        signatures[count++].text = strdup(line + text);
    }
    fclose(file);

    free_signatures(engine.signatures, engine.count);
    engine.signatures = signatures;
    engine.count = count;
    strcpy(engine.vdf_version, version);
    strcpy(engine.vdf_date, date);
    engine.loaded = 1;
    report(LOG_INFO, "Engine loaded from %s: VDF %s of %s, %d signatures", vdf_directory, version, date, count);
    return SUCCESS;
}

static void store(struct instance *instance, int option, const char *value)
{
    free(instance->values[option]);
    instance->values[option] = strdup(value);
}

static int is_valid(int option, const char *value)
{
    char kind = option < OPT_DETECT_FIRST ? settable[option][0][0] : 'b';
    int digits = *value && value[strspn(value, "0123456789")] == '\0';

    if (kind == 'b')
        return strcmp(value, "0") == 0 || strcmp(value, "1") == 0;
    if (kind == 'h')
        return digits && strtoul(value, NULL, 10) <= 3;
    return kind == 's' || (digits && strtoull(value, NULL, 10) <= 0xFFFFFFFFull);
}

int SAVAPI_get_version(struct version *version)
{
    if (!version)
        return INVALID_PARAMETER;
    *version = savapi_version;
    return SUCCESS;
}

int SAVAPI_set_log_callback(log_callback callback, int level, void *user_data)
{
    logger.callback = callback;
    logger.level = level;
    logger.user_data = user_data;
    return SUCCESS;
}

int SAVAPI_initialize(const struct init_properties *properties)
{
    if (!properties || !properties->vdf_directory)
        return INVALID_PARAMETER;
    report(LOG_DEBUG, "Initializing product %u, API %u.%u, engine folder %s", properties->program_type,
           properties->api_major_version, properties->api_minor_version, properties->engine_directory);
    return load_engine(properties->vdf_directory);
}

int SAVAPI_reload_engine_ex(const struct init_properties *properties)
{
    if (!engine.loaded)
        return NOT_INITIALIZED;
    if (!properties || !properties->vdf_directory)
        return INVALID_PARAMETER;
    return load_engine(properties->vdf_directory);
}

int SAVAPI_uninitialize(void)
{
    if (!engine.loaded)
        return NOT_INITIALIZED;
    free_signatures(engine.signatures, engine.count);
    memset(&engine, 0, sizeof engine);
    report(LOG_INFO, "SAVAPI uninitialized");
    return SUCCESS;
}

int SAVAPI_create_instance(struct instance **instance)
{
    if (!engine.loaded)
        return NOT_INITIALIZED;
    if (!instance)
        return INVALID_PARAMETER;
    *instance = calloc(1, sizeof **instance);
    for (int option = 0; option < OPT_SAVAPI; option++)
        store(*instance, option, option < OPT_DETECT_FIRST ? settable[option][1] : "0");
    return SUCCESS;
}

int SAVAPI_release_instance(struct instance *instance)
{
    if (!instance)
        return INVALID_PARAMETER;
    for (int option = 0; option < OPT_SAVAPI; option++)
        free(instance->values[option]);
    free(instance);
    return SUCCESS;
}

int SAVAPI_set(struct instance *instance, int option, const char *value)
{
    if (!instance || !value || option < 0 || option >= OPT_SAVAPI || !is_valid(option, value)) {
        report(LOG_ERROR, "Option %d cannot be set to \"%s\"", option, value ? value : "");
        return INVALID_PARAMETER;
    }
    store(instance, option, value);
    if (option == OPT_DETECT_ALLTYPES && strcmp(value, "1") == 0)
        for (int i = 0; i < CATEGORY_COUNT; i++)
            store(instance, OPT_DETECT_FIRST + i, "1");
    return SUCCESS;
}

int SAVAPI_get(struct instance *instance, int option, char *buffer, unsigned *size)
{
    char text[PATH_MAX + 32] = "";
    const char *value = text;
    const struct version *version = option == OPT_SAVAPI ? &savapi_version : &engine_version;

    if (!instance || !buffer || !size || option < 0 || option >= OPT_COUNT)
        return INVALID_PARAMETER;
    if (option < OPT_SAVAPI)
        value = instance->values[option];
    else if (option >= OPT_DESCR_FIRST)
        value = categories[option - OPT_DESCR_FIRST][1];
    else if (option == OPT_SAVAPI || option == OPT_AVE_VERSION)
        snprintf(text, sizeof text, "%u.%u.%u.%u", version->major, version->minor, version->build_major,
                 version->build_minor);
    else if (option == OPT_PID)
        snprintf(text, sizeof text, "%d", (int)getpid());
    else if (option == OPT_SELECTABLE_DETECT)
        for (int i = 0; i < CATEGORY_COUNT; i++)
            snprintf(text + strlen(text), sizeof text - strlen(text), "%s%s", i ? ";" : "", categories[i][0]);
    else if (!engine.loaded)
        return NOT_INITIALIZED;
    else if (option == OPT_VDF_VERSION)
        value = engine.vdf_version;
    else if (option == OPT_VDF_DATE)
        value = engine.vdf_date;
    else if (option == OPT_VDFSIGCOUNT)
        snprintf(text, sizeof text, "%d", engine.count);
    else if (option == OPT_MALWARE_NAMES_FILE && engine.names_file[0])
        value = engine.names_file;
    else
        return NOT_SUPPORTED;

    if (strlen(value) + 1 > *size) {
        *size = strlen(value) + 1;
        return BUFFER_TOO_SMALL;
    }
    strcpy(buffer, value);
    return SUCCESS;
}

int SAVAPI_scan_file(struct instance *instance, const char *file_name, char *malware_name, unsigned size)
{
    const char *found = "";
    char *data = NULL;
    size_t length = 0;
    FILE *file;

    if (!instance || !file_name || !malware_name)
        return INVALID_PARAMETER;
    if (!engine.loaded)
        return NOT_INITIALIZED;
    file = fopen(file_name, "rb");
    if (!file) {
        report(LOG_ERROR, "Cannot open %s", file_name);
        return FILE_NOT_FOUND;
    }
    for (size_t read = 1; read > 0; length += read) {
        data = realloc(data, length + 65536);
        read = fread(data + length, 1, 65536, file);
    }
    fclose(file);

    for (int i = 0; i < engine.count && !*found; i++) {
        const struct signature *signature = &engine.signatures[i];
        if ((signature->category < 0 || strcmp(instance->values[OPT_DETECT_FIRST + signature->category], "1") == 0)
            && memmem(data, length, signature->text, strlen(signature->text)))
            found = signature->name;
    }
    free(data);
    if (strlen(found) + 1 > size)
        return BUFFER_TOO_SMALL;
    strcpy(malware_name, found);
    if (*found)
        report(LOG_WARNING, "Found %s in %s", found, file_name);
    else
        report(LOG_DEBUG, "%s is clean", file_name);
    return SUCCESS;
}

int SAVAPI_extract_malware_names(const char *directory)
{
    char path[PATH_MAX];
    FILE *file;

    if (!engine.loaded)
        return NOT_INITIALIZED;
    if (!directory || !realpath(directory, path)) {
        report(LOG_ERROR, "Cannot find the folder %s", directory ? directory : "");
        return FILE_NOT_FOUND;
    }
    snprintf(engine.names_file, sizeof engine.names_file, "%s/malware_names.txt", path);
    file = fopen(engine.names_file, "w");
    if (!file) {
        report(LOG_ERROR, "Cannot write %s", engine.names_file);
        engine.names_file[0] = '\0';
        return FILE_NOT_FOUND;
    }
    for (int i = 0; i < engine.count; i++)
        fprintf(file, "%s\n", engine.signatures[i].name);
    fclose(file);
    report(LOG_INFO, "Malware names written to %s", engine.names_file);
    return SUCCESS;
}

int SAVAPI_APC_initialize(const struct apc_init_data *data)
{
    if (!engine.loaded)
        return NOT_INITIALIZED;
    if (!data)
        return INVALID_PARAMETER;
    apc_started = 1;
    report(LOG_INFO, "Protection cloud started: scan mode %d, library path %s, certificate path %s, "
           "%u blackout retries, blackout timeout %u ms", data->scan_mode, data->library_path,
           data->certificate_path, data->blackout_retries, data->blackout_timeout);
    return SUCCESS;
}

int SAVAPI_APC_uninitialize(void)
{
    if (!apc_started)
        return NOT_INITIALIZED;
    apc_started = 0;
    report(LOG_INFO, "Protection cloud stopped");
    return SUCCESS;
}

int SAVAPI_OA_initialize(const struct oa_init_data *data)
{
    if (!engine.loaded)
        return NOT_INITIALIZED;
    if (!data || !data->threads_number)
        return INVALID_PARAMETER;
    memset(&oa, 0, sizeof oa);
    oa.initialized = 1;
    oa.threads = data->threads_number;
    report(LOG_INFO, "On-access initialized: %u threads, SCM pending time %u", data->threads_number,
           data->scm_pending_time);
    return SUCCESS;
}

int SAVAPI_OA_create_instances(oa_callback init, oa_callback uninit)
{
    if (!oa.initialized)
        return NOT_INITIALIZED;
    if (!init || !uninit || oa.instances)
        return INVALID_PARAMETER;
    oa.instances = calloc(oa.threads, sizeof *oa.instances);
    oa.uninit = uninit;
    for (; oa.count < oa.threads; oa.count++) {
        SAVAPI_create_instance(&oa.instances[oa.count]);
        init(oa.instances[oa.count]);
    }
    report(LOG_INFO, "On-access created %u instances", oa.count);
    return SUCCESS;
}

int SAVAPI_OA_start_scan(void)
{
    if (!oa.instances)
        return NOT_INITIALIZED;
    oa.scanning = 1;
    report(LOG_INFO, "On-access scan started with %u instances", oa.count);
    return SUCCESS;
}

int SAVAPI_OA_stop_scan(void)
{
    if (!oa.scanning)
        return NOT_INITIALIZED;
    oa.scanning = 0;
    report(LOG_INFO, "On-access scan stopped");
    return SUCCESS;
}

int SAVAPI_OA_uninitialize(void)
{
    if (!oa.initialized)
        return NOT_INITIALIZED;
    for (unsigned i = 0; i < oa.count; i++) {
        oa.uninit(oa.instances[i]);
        SAVAPI_release_instance(oa.instances[i]);
    }
    free(oa.instances);
    memset(&oa, 0, sizeof oa);
    report(LOG_INFO, "On-access uninitialized");
    return SUCCESS;
}
