/*
 * Stand-in for SimConnect.dll, the native client library of Microsoft Flight Simulator, which is not
 * to be had here. Built with gcc into a shared library named SimConnect.dll (an ELF file on Linux),
 * it is loaded by the unchanged [DllImport("SimConnect.dll")] in SimConnectNative, from next to the
 * program or from LD_LIBRARY_PATH, and exports the seven functions that SimConnectNative imports.
 *
 * Instead of a running simulator it answers from a state file named by SIMCONNECT_STATE_FILE, one
 * NAME=value a line: simvar names as in SimConnectFieldDefinitions, ATC MODEL, ATC ID, L: names and
 * Pause_EX1. The file is re-read on every data request, so values can be changed while the bridge
 * runs; without it no simulator runs, and its going away while connected queues a QUIT. Values
 * written with SimConnect_SetDataOnSimObject are kept and win over the file.
 *
 *   gcc -shared -fPIC -o stubs/simconnect/SimConnect.dll stubs/simconnect/simconnect.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define SIMCONNECT_UNUSED 0xFFFFFFFFu
#define DATATYPE_FLOAT64 4
#define DATATYPE_STRING32 6
#define STRING32_SIZE 32
#define RECV_ID_QUIT 3
#define RECV_ID_EVENT 4
#define RECV_ID_SIMOBJECT_DATA 8
#define RECV_VERSION 1
#define NAME_SIZE 256

/* The replies, laid out as the SIMCONNECT_RECV structs in SimConnectNative read them. */
typedef struct { uint32_t size, version, id; } RecvHeader;
typedef struct { RecvHeader header; uint32_t group_id, event_id, data; } RecvEvent;
typedef struct {
    RecvHeader header;
    uint32_t request_id, object_id, define_id, flags, entry_number, out_of, define_count;
} RecvSimObjectData;

typedef struct Datum { uint32_t define_id; int type; char name[NAME_SIZE]; struct Datum *next; } Datum;
typedef struct Written { char name[NAME_SIZE]; double value; struct Written *next; } Written;
typedef struct Message { struct Message *next; uint32_t size; unsigned char *data; } Message;

typedef struct {
    char *state_file;
    Datum *data;
    Written *written;
    Message *head, *tail, *handed_out;
    int pause_subscribed;
    uint32_t pause_event_id, reported_pause;
} Connection;

/* The whole state file, or NULL when it cannot be read. */
static char *read_state(const char *path) {
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    rewind(file);
    char *text = malloc(length + 1);
    size_t read = fread(text, 1, length, file);
    text[read] = '\0';
    fclose(file);
    return text;
}

/* Copies the value of the line NAME=value into out; returns 0 when the file has no such line. */
static int find_value(const char *state, const char *name, char *out, size_t out_size) {
    size_t name_length = strlen(name);
    for (const char *line = state; *line; ) {
        const char *end = strchr(line, '\n');
        if (!end) end = line + strlen(line);
        while (line < end && (*line == ' ' || *line == '\t')) line++;
        const char *equals = memchr(line, '=', end - line);
        if (equals) {
            const char *name_end = equals;
            while (name_end > line && (name_end[-1] == ' ' || name_end[-1] == '\t')) name_end--;
            if ((size_t)(name_end - line) == name_length && memcmp(line, name, name_length) == 0) {
                const char *value = equals + 1;
                while (value < end && (*value == ' ' || *value == '\t')) value++;
                const char *value_end = end;
                while (value_end > value && strchr(" \t\r", value_end[-1])) value_end--;
                size_t length = value_end - value;
                if (length >= out_size) length = out_size - 1;
                memcpy(out, value, length);
                out[length] = '\0';
                return 1;
            }
        }
        line = *end ? end + 1 : end;
    }
    return 0;
}

static double number_of(Connection *connection, const char *state, const char *name) {
    for (Written *written = connection->written; written; written = written->next)
        if (strcmp(written->name, name) == 0) return written->value;
    char text[NAME_SIZE];
    return find_value(state, name, text, sizeof text) ? strtod(text, NULL) : 0;
}

static void *queue(Connection *connection, uint32_t id, uint32_t size) {
    Message *message = calloc(1, sizeof *message);
    message->size = size;
    message->data = calloc(1, size);
    RecvHeader *header = (RecvHeader *)message->data;
    header->size = size;
    header->version = RECV_VERSION;
    header->id = id;
    if (connection->tail) connection->tail->next = message; else connection->head = message;
    connection->tail = message;
    return message->data;
}

static void queue_pause_event(Connection *connection, const char *state) {
    RecvEvent *event = queue(connection, RECV_ID_EVENT, sizeof(RecvEvent));
    event->group_id = SIMCONNECT_UNUSED;
    event->event_id = connection->pause_event_id;
    event->data = connection->reported_pause = (uint32_t)number_of(connection, state, "Pause_EX1");
}

static void free_message(Message *message) {
    if (!message) return;
    free(message->data);
    free(message);
}

int SimConnect_Open(void **handle, const char *name, void *window, uint32_t user_event, void *event_handle, uint32_t config_index) {
    const char *path = getenv("SIMCONNECT_STATE_FILE");
    FILE *file = path ? fopen(path, "rb") : NULL;
    *handle = NULL;
    if (!file) return E_FAIL;
    fclose(file);
    Connection *connection = calloc(1, sizeof *connection);
    connection->state_file = strdup(path);
    *handle = connection;
    return S_OK;
}

int SimConnect_Close(void *handle) {
    Connection *connection = handle;
    if (!connection) return E_FAIL;
    for (Datum *datum = connection->data, *next; datum; datum = next) { next = datum->next; free(datum); }
    for (Written *written = connection->written, *next; written; written = next) { next = written->next; free(written); }
    for (Message *message = connection->head, *next; message; message = next) { next = message->next; free_message(message); }
    free_message(connection->handed_out);
    free(connection->state_file);
    free(connection);
    return S_OK;
}

int SimConnect_AddToDataDefinition(void *handle, uint32_t define_id, const char *datum_name, const char *units_name,
                                   int datum_type, float epsilon, uint32_t datum_id) {
    Connection *connection = handle;
    if (!connection || !datum_name) return E_FAIL;
    Datum *datum = calloc(1, sizeof *datum);
    datum->define_id = define_id;
    datum->type = datum_type;
    snprintf(datum->name, sizeof datum->name, "%s", datum_name);
    Datum **last = &connection->data;
    while (*last) last = &(*last)->next;
    *last = datum;
    return S_OK;
}

int SimConnect_RequestDataOnSimObject(void *handle, uint32_t request_id, uint32_t define_id, uint32_t object_id,
                                      int period, uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit) {
    Connection *connection = handle;
    if (!connection) return E_FAIL;
    char *state = read_state(connection->state_file);
    if (!state) {
        queue(connection, RECV_ID_QUIT, sizeof(RecvHeader));
        return S_OK;
    }
    if (connection->pause_subscribed && (uint32_t)number_of(connection, state, "Pause_EX1") != connection->reported_pause)
        queue_pause_event(connection, state);

    uint32_t count = 0, size = sizeof(RecvSimObjectData);
    for (Datum *datum = connection->data; datum; datum = datum->next)
        if (datum->define_id == define_id) {
            count++;
            size += datum->type == DATATYPE_STRING32 ? STRING32_SIZE : sizeof(double);
        }

    RecvSimObjectData *reply = queue(connection, RECV_ID_SIMOBJECT_DATA, size);
    reply->request_id = request_id;
    reply->object_id = object_id;
    reply->define_id = define_id;
    reply->entry_number = reply->out_of = 1;
    reply->define_count = count;
    unsigned char *field = (unsigned char *)(reply + 1);
    for (Datum *datum = connection->data; datum; datum = datum->next) {
        if (datum->define_id != define_id) continue;
        if (datum->type == DATATYPE_STRING32) {
            find_value(state, datum->name, (char *)field, STRING32_SIZE);
            field += STRING32_SIZE;
        } else {
            double value = number_of(connection, state, datum->name);
            memcpy(field, &value, sizeof value);
            field += sizeof value;
        }
    }
    free(state);
    return S_OK;
}

int SimConnect_SubscribeToSystemEvent(void *handle, uint32_t event_id, const char *event_name) {
    Connection *connection = handle;
    if (!connection || !event_name) return E_FAIL;
    if (strcmp(event_name, "Pause_EX1") != 0) return S_OK;
    connection->pause_subscribed = 1;
    connection->pause_event_id = event_id;
    char *state = read_state(connection->state_file);
    if (state) queue_pause_event(connection, state);
    free(state);
    return S_OK;
}

int SimConnect_SetDataOnSimObject(void *handle, uint32_t define_id, uint32_t object_id, uint32_t flags,
                                  uint32_t array_count, uint32_t unit_size, void *data) {
    Connection *connection = handle;
    if (!connection || !data) return E_FAIL;
    const unsigned char *field = data, *end = field + unit_size;
    for (Datum *datum = connection->data; datum; datum = datum->next) {
        if (datum->define_id != define_id) continue;
        if (datum->type == DATATYPE_STRING32) { field += STRING32_SIZE; continue; }
        if (field + sizeof(double) > end) break;
        Written *written = connection->written;
        while (written && strcmp(written->name, datum->name) != 0) written = written->next;
        if (!written) {
            written = calloc(1, sizeof *written);
            snprintf(written->name, sizeof written->name, "%s", datum->name);
            written->next = connection->written;
            connection->written = written;
        }
        memcpy(&written->value, field, sizeof(double));
        field += sizeof(double);
    }
    return S_OK;
}

int SimConnect_GetNextDispatch(void *handle, void **data, uint32_t *size) {
    Connection *connection = handle;
    *data = NULL;
    *size = 0;
    if (!connection) return E_FAIL;
    free_message(connection->handed_out);
    connection->handed_out = connection->head;
    if (!connection->head) return E_FAIL;
    connection->head = connection->head->next;
    if (!connection->head) connection->tail = NULL;
    *data = connection->handed_out->data;
    *size = connection->handed_out->size;
    return S_OK;
}
