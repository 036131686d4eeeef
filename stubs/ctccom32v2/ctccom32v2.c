/*
 * Stand-in for the controller maker's Windows communication library CTCCOM32V2.DLL and the device behind it,
 * plus kernel32's LoadLibrary/FreeLibrary, which these machines lack. LorriRio.dll.config maps both DLL names
 * here under Mono. Written from BinaryDLL's calls and struct layouts; it exports only what LorriRio calls.
 *
 * It keeps connections (id, type, addresses, timeout, serial settings), 65536 numeric registers and variant
 * cells per (register, row, column) with their type; reads return what was written (0 or "" before).
 * Rows and columns run from 0 to CT_MAX_INDEX - 1 (64 each): a call outside that range fails, and
 * CtGetErrorInfo then reports ERROR_CT_RANGE (216). Every Ct call returns nonzero on success.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define CT_MAX_INDEX 64
#define CT_MAX_CONNECTIONS 64
#define CT_REGISTERS 65536
#define ERROR_CT_NONE 0
#define ERROR_CT_CONNECTION 1
#define ERROR_CT_TYPE 2
#define ERROR_CT_RANGE 216
#define VARIANT_MAX_STRING 223

enum { VARIANT_INTEGER = 1, VARIANT_UINTEGER = 2, VARIANT_STRING = 4, VARIANT_FLOAT = 8, VARIANT_DOUBLE = 16 };

#pragma pack(push, 1)
typedef struct {            /* BinaryDLL.CT_VARIANT */
    int32_t vRegister, type, precision, flags, cmds, taskHandle, slength, indexCol, indexRow;
    int32_t IntegerIntVar;
    float FloatVar;
    double DoubleVar;
    char stringVar[VARIANT_MAX_STRING + 1];
} CT_VARIANT;
#pragma pack(pop)

typedef struct {            /* BinaryDLL.CINFO, sequential layout */
    uint32_t connectionType, srcAddress, dstAddress, timeout;
    uint8_t connected;
    uint8_t srcEAddress[6], dstEAddress[6];
} CINFO;

#pragma pack(push, 2)
typedef struct {            /* BinaryDLL.ERRINFO */
    uint32_t lErrCode;
    char sErrBuf[256];
} ERRINFO;
#pragma pack(pop)

typedef struct {
    int open;
    uint32_t type, local, remote, timeout, baud, lastError;
    uint8_t parity, bits, stop;
} Connection;

typedef struct {
    int32_t reg, row, col, type;
    double number;
    char text[VARIANT_MAX_STRING + 1];
} Cell;

static Connection connections[CT_MAX_CONNECTIONS + 1];     /* ids 1..CT_MAX_CONNECTIONS */
static uint32_t registers[CT_REGISTERS];
static Cell *cells;
static size_t ncells, capacity;

static Connection *find(uint32_t id)
{
    return id >= 1 && id <= CT_MAX_CONNECTIONS && connections[id].open ? &connections[id] : NULL;
}

static uint32_t fail(Connection *c, uint32_t error)
{
    c->lastError = error;
    return 0;
}

uint32_t CtOpenConnection(uint32_t type, uint32_t local, uint32_t remote)
{
    if (type < 1 || type > 4) return 0;
    for (uint32_t id = 1; id <= CT_MAX_CONNECTIONS; id++)
        if (!connections[id].open) {
            Connection c = { 1, type, local, remote, 1000, 9600, ERROR_CT_NONE, 0, 8, 0 };
            connections[id] = c;
            return id;
        }
    return 0;
}

uint32_t CtInitConnection(uint32_t id, uint32_t baud, uint8_t parity, uint8_t bits, uint8_t stop)
{
    Connection *c = find(id);
    if (!c) return 0;
    if (c->type != 1) return fail(c, ERROR_CT_CONNECTION);    /* only serial links take line settings */
    c->baud = baud; c->parity = parity; c->bits = bits; c->stop = stop;
    return 1;
}

uint32_t CtCloseConnection(uint32_t id)
{
    Connection *c = find(id);
    if (!c) return 0;
    c->open = 0;
    return 1;
}

uint32_t CtSetConnectionTimeout(uint32_t id, uint32_t timeout)
{
    Connection *c = find(id);
    if (!c) return 0;
    c->timeout = timeout;
    return 1;
}

uint32_t CtGetConnectionInfo(uint32_t id, CINFO *info)
{
    Connection *c = find(id);
    if (!c || !info) return 0;
    memset(info, 0, sizeof *info);
    info->connectionType = c->type;
    info->srcAddress = c->local;
    info->dstAddress = c->remote;
    info->timeout = c->timeout;
    info->connected = 1;
    return 1;
}

uint32_t CtGetErrorInfo(uint32_t id, ERRINFO *err)
{
    Connection *c = find(id);
    if (!c || !err) return 0;
    err->lErrCode = c->lastError;
    snprintf(err->sErrBuf, sizeof err->sErrBuf, "%s",
             c->lastError == ERROR_CT_RANGE ? "IndexRow or IndexCol is out of range" :
             c->lastError == ERROR_CT_NONE ? "No error" : "Request failed");
    return 1;
}

uint32_t CtGetRegister(uint32_t id, uint32_t reg, uint32_t *value)
{
    Connection *c = find(id);
    if (!c) return 0;
    if (reg >= CT_REGISTERS) return fail(c, ERROR_CT_RANGE);
    *value = registers[reg];
    c->lastError = ERROR_CT_NONE;
    return 1;
}

uint32_t CtGetNRegisters(uint32_t id, uint32_t count, const uint32_t *regs, uint32_t *values)
{
    Connection *c = find(id);
    if (!c) return 0;
    for (uint32_t i = 0; i < count; i++)
        if (regs[i] >= CT_REGISTERS) return fail(c, ERROR_CT_RANGE);
    for (uint32_t i = 0; i < count; i++) values[i] = registers[regs[i]];
    c->lastError = ERROR_CT_NONE;
    return 1;
}

uint32_t CtPutRegister(uint32_t id, uint32_t reg, int32_t value)
{
    Connection *c = find(id);
    if (!c) return 0;
    if (reg >= CT_REGISTERS) return fail(c, ERROR_CT_RANGE);
    registers[reg] = (uint32_t)value;
    c->lastError = ERROR_CT_NONE;
    return 1;
}

/* The cell a variant call addresses; NULL (range error) outside the index bound. */
static Cell *cell(Connection *c, const CT_VARIANT *v, int create)
{
    c->lastError = ERROR_CT_NONE;
    if (v->indexRow < 0 || v->indexRow >= CT_MAX_INDEX || v->indexCol < 0 || v->indexCol >= CT_MAX_INDEX) {
        fail(c, ERROR_CT_RANGE);
        return NULL;
    }
    for (size_t i = 0; i < ncells; i++)
        if (cells[i].reg == v->vRegister && cells[i].row == v->indexRow && cells[i].col == v->indexCol)
            return &cells[i];
    if (!create) return NULL;
    if (ncells == capacity) {
        Cell *more = realloc(cells, (capacity = capacity ? 2 * capacity : 64) * sizeof *cells);
        if (!more) { fail(c, ERROR_CT_CONNECTION); return NULL; }
        cells = more;
    }
    Cell blank = { v->vRegister, v->indexRow, v->indexCol, VARIANT_INTEGER, 0, "" };
    cells[ncells] = blank;
    return &cells[ncells++];
}

uint32_t CtGetVRegister(uint32_t id, CT_VARIANT *v)
{
    Connection *c = find(id);
    if (!c || !v) return 0;
    Cell *found = cell(c, v, 0);
    if (!found && c->lastError == ERROR_CT_RANGE) return 0;
    Cell none = { 0, 0, 0, VARIANT_INTEGER, 0, "" };
    Cell *x = found ? found : &none;
    double number = x->type == VARIANT_STRING ? strtod(x->text, NULL) : x->number;
    v->IntegerIntVar = (int32_t)number;
    v->FloatVar = (float)number;
    v->DoubleVar = number;
    snprintf(v->stringVar, sizeof v->stringVar, "%s", x->type == VARIANT_STRING ? x->text : "");
    v->slength = (int32_t)strlen(v->stringVar);
    c->lastError = ERROR_CT_NONE;
    return 1;
}

uint32_t CtSetVRegister(uint32_t id, const CT_VARIANT *v)
{
    Connection *c = find(id);
    if (!c || !v) return 0;
    Cell *x = cell(c, v, 1);
    if (!x) return 0;
    switch (v->type) {
    case VARIANT_INTEGER: x->number = v->IntegerIntVar; break;
    case VARIANT_UINTEGER: x->number = (uint32_t)v->IntegerIntVar; break;
    case VARIANT_FLOAT: x->number = v->FloatVar; break;
    case VARIANT_DOUBLE: x->number = v->DoubleVar; break;
    case VARIANT_STRING:
        memcpy(x->text, v->stringVar, sizeof x->text);
        x->text[VARIANT_MAX_STRING] = 0;
        break;
    default: return fail(c, ERROR_CT_TYPE);
    }
    x->type = v->type;
    c->lastError = ERROR_CT_NONE;
    return 1;
}

uint32_t CtUnload(void)
{
    memset(connections, 0, sizeof connections);
    return 1;
}

/* kernel32: a real handle to this library for its own name, nothing for another. */
void *LoadLibrary(const char *name)
{
    Dl_info self;
    if (!name || strcasecmp(name, "CTCCOM32V2.DLL") != 0 || !dladdr((void *)CtUnload, &self)) return NULL;
    return dlopen(self.dli_fname, RTLD_NOW);
}

int32_t FreeLibrary(void *handle)
{
    return handle && dlclose(handle) == 0;
}
