/*
 * STAND-IN, not the real thing: it stands in for hid.dll, setupapi.dll, kernel32.dll and the
 * USB key behind them, so that Smart.Net.Smart1000 runs under Mono on Linux. Mono's dllmap
 * (Smart.Net.Smart1000.dll.config beside it) puts it behind those three DLL names.
 *
 * It presents two keys (vendor 0x0925, product 0xA821) and one HID device of another vendor,
 * all held in memory for the process, and exports only the functions of NativeMethods that
 * HidTransport calls, with NativeMethods' struct layouts and Win32's meaning of the arguments.
 * A key answers each feature report as HidTransport frames it: 530 bytes after the report ID,
 * bytes 2-529 DES-CBC under the session key with a zero IV, the Crc16 of bytes 0-527 at 528.
 *
 * Build: gcc -shared -fPIC -o libhidkey.so hidkey.c -lcrypto
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <openssl/des.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <stdint.h>
#include <string.h>

/* the keys' contents; the README lists the passwords */
#define KEY_COUNT 2
static const int32_t passwords[KEY_COUNT][4] = {
    { 12345678, 23456789, 34567890, 45678901 },
    { 87654321, 76543210, 65432109, 54321098 },
};
static const char uids[KEY_COUNT][32] = { "UID-RECORD-OF-KEY-0001-A7F3C90E1", "UID-RECORD-OF-KEY-0002-5B28D46A9" };
static const char names[KEY_COUNT][16] = { "Key Alpha", "Key Beta" };
static const unsigned char tripleDesKeys[KEY_COUNT][16] = {
    { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0xFE, 0xDC, 0xBA, 0x98, 0x76, 0x54, 0x32, 0x10 },
    { 0x13, 0x57, 0x9B, 0xDF, 0x02, 0x46, 0x8A, 0xCE, 0xF1, 0xE3, 0xD5, 0xC7, 0xB9, 0xA2, 0x94, 0x86 },
};

/* the HID interfaces present, a key's index or -1 for the foreign device */
static const struct { const char *path; int key; } interfaces[] = {
    { "\\\\?\\hid#vid_0925&pid_a821#7&1c2f3a4b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0 },
    { "\\\\?\\hid#vid_046d&pid_c31c&mi_00#7&0a1b2c3d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", -1 },
    { "\\\\?\\hid#vid_0925&pid_a821#7&2d3e4f5a&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 1 },
};
#define INTERFACE_COUNT (sizeof(interfaces) / sizeof(interfaces[0]))

/* the frame layer's session key, which HidTransport holds too */
static const unsigned char sessionKey[8] = { 0x3B, 0x5D, 0x71, 0x0E, 0x94, 0xA2, 0x6D, 0xC8 };

#define FRAME_SIZE 530
#define REPORT_SIZE (FRAME_SIZE + 1)
#define CRC_OFFSET 528
#define MAX_PAYLOAD (CRC_OFFSET - 6)
#define STORAGE_SIZE 512
#define PAGE_SIZE 256

/* Win32 values */
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define DIGCF_PRESENT 0x02
#define DIGCF_DEVICEINTERFACE 0x10
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3

/* status words */
#define SW_OK 0x9000
#define SW_WRONG_LENGTH 0x6700
#define SW_SECURITY 0x6982
#define SW_CONDITIONS 0x6985
#define SW_WRONG_DATA 0x6A80
#define SW_WRONG_P1P2 0x6A86
#define SW_WRONG_INS 0x6D00

/* command codes, as CommandCode */
enum {
    CMD_READ_UID = 0x10, CMD_READ_NAME = 0x11,
    CMD_READ_COUNTER = 0x20, CMD_WRITE_COUNTER = 0x21, CMD_CLOSE = 0x22,
    CMD_READ_FILE_STORAGE = 0x30, CMD_WRITE_FILE_STORAGE = 0x31,
    CMD_READ_PAGE = 0x32, CMD_WRITE_PAGE = 0x33,
    CMD_READ_MEMORY = 0x34, CMD_WRITE_MEMORY = 0x35,
    CMD_WRITE_IV = 0x40, CMD_ENCRYPT = 0x41, CMD_DECRYPT = 0x42,
};

#pragma pack(push, 1)
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;
typedef struct { int32_t size; Guid interfaceClassGuid; int32_t flags; intptr_t reserved; } DeviceInterfaceData;
typedef struct { int32_t cbSize; char devicePath[256]; } DeviceInterfaceDetail;
#pragma pack(pop)

static const Guid hidGuid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* what a key holds and where its session stands */
static struct {
    unsigned char memory[16];
    unsigned char storage[STORAGE_SIZE];
    int opened, verified;
    unsigned char request[4];
    DES_cblock chain;
    unsigned char reply[FRAME_SIZE];
    int replyReady;
} keys[KEY_COUNT];

/* open handles: the interface index + 1 for each slot in use; a handle is its slot + 1 */
static int handles[64];
static int deviceInfoSet;

static uint16_t crc16(const unsigned char *data, int length)
{
    uint16_t crc = 0xFFFF;
    for (int index = 0; index < length; index++) {
        crc ^= (uint16_t)(data[index] << 8);
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 0x8000) ? (uint16_t)((crc << 1) ^ 0x1021) : (uint16_t)(crc << 1);
    }
    return crc;
}

/* bytes 2-529 of a frame, DES-CBC with a zero IV */
static void cryptFrame(unsigned char *frame, int enc)
{
    DES_key_schedule schedule;
    DES_cblock iv = { 0 };
    unsigned char out[FRAME_SIZE - 2];
    DES_set_key_unchecked((const_DES_cblock *)sessionKey, &schedule);
    DES_ncbc_encrypt(frame + 2, out, FRAME_SIZE - 2, &schedule, &iv, enc);
    memcpy(frame + 2, out, FRAME_SIZE - 2);
}

/* 3DES-CBC (EDE, 16-byte key) over the key's chain, which carries on to the next block sent */
static void tripleDes(int key, const unsigned char *in, unsigned char *out, int length, int enc)
{
    DES_key_schedule first, second;
    DES_set_key_unchecked((const_DES_cblock *)tripleDesKeys[key], &first);
    DES_set_key_unchecked((const_DES_cblock *)(tripleDesKeys[key] + 8), &second);
    DES_ede2_cbc_encrypt(in, out, length, &first, &second, &keys[key].chain, enc);
}

/* the MD5 that Smart1000Open sends: the four passwords, host order, in a zeroed 64-byte block */
static void passwordHash(int key, unsigned char *hash)
{
    unsigned char block[64] = { 0 };
    memcpy(block, passwords[key], sizeof(passwords[key]));
    EVP_Digest(block, sizeof(block), hash, NULL, EVP_md5(), NULL);
}

/* runs one command; the payload of the answer goes to out, its length to outLength */
static uint16_t runCommand(int key, int command, const unsigned char *in, int inLength,
                           int p1, int p2, unsigned char *out, int *outLength)
{
    unsigned char hash[16];
    int address = (p1 << 8) | p2;

    *outLength = 0;
    switch (command) {
    case CMD_READ_UID:
        memcpy(out, uids[key], 32);
        *outLength = 32;
        return SW_OK;
    case CMD_READ_NAME:
        memcpy(out, names[key], 16);
        *outLength = 16;
        return SW_OK;
    case CMD_READ_COUNTER:
        keys[key].opened = keys[key].verified = 0;
        passwordHash(key, hash);
        if (inLength != 16 || memcmp(in, hash, 16) != 0)
            return SW_SECURITY;
        RAND_bytes(keys[key].request, 4);
        keys[key].opened = 1;
        memcpy(out, keys[key].request, 4);
        *outLength = 4;
        return SW_OK;
    case CMD_WRITE_COUNTER:
        if (!keys[key].opened)
            return SW_CONDITIONS;
        if (inLength != 4 || memcmp(in, keys[key].request, 4) != 0)
            return SW_SECURITY;
        keys[key].opened = 0;
        keys[key].verified = 1;
        return SW_OK;
    case CMD_CLOSE:
        keys[key].opened = keys[key].verified = 0;
        return SW_OK;
    }

    if (command < CMD_READ_FILE_STORAGE || command > CMD_DECRYPT)
        return SW_WRONG_INS;
    if (!keys[key].verified)
        return SW_SECURITY;

    switch (command) {
    case CMD_READ_FILE_STORAGE:
        if (address > STORAGE_SIZE)
            return SW_WRONG_P1P2;
        *outLength = STORAGE_SIZE - address;
        memcpy(out, keys[key].storage + address, *outLength);
        return SW_OK;
    case CMD_WRITE_FILE_STORAGE:
        if (address + inLength > STORAGE_SIZE)
            return SW_WRONG_P1P2;
        memcpy(keys[key].storage + address, in, inLength);
        return SW_OK;
    case CMD_READ_PAGE:
        if (p1 > 1)
            return SW_WRONG_P1P2;
        memcpy(out, keys[key].storage + p1 * PAGE_SIZE, PAGE_SIZE);
        *outLength = PAGE_SIZE;
        return SW_OK;
    case CMD_WRITE_PAGE:
        if (p1 > 1)
            return SW_WRONG_P1P2;
        if (inLength != PAGE_SIZE)
            return SW_WRONG_LENGTH;
        memcpy(keys[key].storage + p1 * PAGE_SIZE, in, PAGE_SIZE);
        return SW_OK;
    case CMD_READ_MEMORY:
        memcpy(out, keys[key].memory, 16);
        *outLength = 16;
        return SW_OK;
    case CMD_WRITE_MEMORY:
        if (inLength != 16)
            return SW_WRONG_LENGTH;
        memcpy(keys[key].memory, in, 16);
        return SW_OK;
    case CMD_WRITE_IV:
        if (inLength != 8)
            return SW_WRONG_LENGTH;
        memcpy(keys[key].chain, in, 8);
        return SW_OK;
    case CMD_ENCRYPT:
    case CMD_DECRYPT:
        if (inLength % 8 != 0)
            return SW_WRONG_LENGTH;
        tripleDes(key, in, out, inLength, command == CMD_ENCRYPT ? DES_ENCRYPT : DES_DECRYPT);
        *outLength = inLength;
        return SW_OK;
    }
    return SW_WRONG_INS;
}

/* the slot of an open handle, or -1 */
static intptr_t slotOf(void *handle)
{
    intptr_t slot = (intptr_t)handle - 1;
    if (slot < 0 || slot >= (intptr_t)(sizeof(handles) / sizeof(handles[0])) || handles[slot] == 0)
        return -1;
    return slot;
}

/* the key's index behind a handle, or -1 */
static int keyOf(void *handle)
{
    intptr_t slot = slotOf(handle);
    return slot < 0 ? -1 : interfaces[handles[slot] - 1].key;
}

void HidD_GetHidGuid(Guid *guid)
{
    *guid = hidGuid;
}

void *SetupDiGetClassDevs(const Guid *classGuid, const char *enumerator, void *parent, uint32_t flags)
{
    (void)enumerator;
    (void)parent;
    /* only present HID interfaces are listed */
    if (memcmp(classGuid, &hidGuid, sizeof(Guid)) != 0 || flags != (DIGCF_PRESENT | DIGCF_DEVICEINTERFACE))
        return INVALID_HANDLE;
    return &deviceInfoSet;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == &deviceInfoSet;
}

int SetupDiEnumDeviceInterfaces(void *set, uint32_t deviceInfoData, const Guid *classGuid,
                                uint32_t memberIndex, DeviceInterfaceData *data)
{
    (void)deviceInfoData;
    if (set != &deviceInfoSet || memcmp(classGuid, &hidGuid, sizeof(Guid)) != 0
        || data->size != (int32_t)sizeof(DeviceInterfaceData) || memberIndex >= INTERFACE_COUNT)
        return 0;
    data->interfaceClassGuid = hidGuid;
    data->flags = 1;
    data->reserved = (intptr_t)memberIndex;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, DeviceInterfaceData *data, DeviceInterfaceDetail *detail,
                                    uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
    (void)deviceInfoData;
    if (set != &deviceInfoSet || data->reserved < 0 || data->reserved >= (intptr_t)INTERFACE_COUNT)
        return 0;
    const char *path = interfaces[data->reserved].path;
    *requiredSize = (uint32_t)(sizeof(int32_t) + strlen(path) + 1);
    /* cbSize is the size of the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA_A */
    if (detail == NULL || detailSize < *requiredSize || detail->cbSize != (sizeof(void *) == 8 ? 8 : 5))
        return 0;
    strcpy(detail->devicePath, path);
    return 1;
}

void *CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                 uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    (void)securityAttributes;
    (void)flagsAndAttributes;
    (void)templateFile;
    if (creationDisposition != OPEN_EXISTING || (shareMode & ~7u) != 0
        || (desiredAccess & (GENERIC_READ | GENERIC_WRITE)) != (GENERIC_READ | GENERIC_WRITE))
        return INVALID_HANDLE;
    for (size_t index = 0; index < INTERFACE_COUNT; index++) {
        if (strcmp(fileName, interfaces[index].path) != 0)
            continue;
        for (size_t slot = 0; slot < sizeof(handles) / sizeof(handles[0]); slot++) {
            if (handles[slot] == 0) {
                handles[slot] = (int)index + 1;
                return (void *)(intptr_t)(slot + 1);
            }
        }
    }
    return INVALID_HANDLE;
}

int CloseHandle(void *handle)
{
    intptr_t slot = slotOf(handle);
    if (slot < 0)
        return 0;
    handles[slot] = 0;
    return 1;
}

/* a command frame to the key, which readies its answer for HidD_GetFeature */
int HidD_SetFeature(void *handle, const unsigned char *report, uint32_t length)
{
    int key = keyOf(handle);
    unsigned char frame[FRAME_SIZE], out[MAX_PAYLOAD];
    int outLength = 0;
    uint16_t status;

    if (key < 0 || length != REPORT_SIZE || report[0] != 0)
        return 0;
    memcpy(frame, report + 1, FRAME_SIZE);
    cryptFrame(frame, DES_DECRYPT);

    int frameLength = (frame[2] << 8) | frame[3];
    if (crc16(frame, CRC_OFFSET) != ((frame[CRC_OFFSET] << 8) | frame[CRC_OFFSET + 1]))
        status = SW_WRONG_DATA;
    else if (frameLength < 2 || 4 + frameLength > CRC_OFFSET)
        status = SW_WRONG_LENGTH;
    else
        status = runCommand(key, frame[1], frame + 4, frameLength - 2, frame[2 + frameLength], frame[3 + frameLength],
                            out, &outLength);

    /* the answer: CLA and INS as sent, the length of payload and status, payload, status */
    unsigned char *reply = keys[key].reply;
    memset(reply + 2, 0, FRAME_SIZE - 2);
    reply[0] = frame[0];
    reply[1] = frame[1];
    reply[2] = (unsigned char)((outLength + 2) >> 8);
    reply[3] = (unsigned char)(outLength + 2);
    memcpy(reply + 4, out, outLength);
    reply[4 + outLength] = (unsigned char)(status >> 8);
    reply[5 + outLength] = (unsigned char)status;
    uint16_t crc = crc16(reply, CRC_OFFSET);
    reply[CRC_OFFSET] = (unsigned char)(crc >> 8);
    reply[CRC_OFFSET + 1] = (unsigned char)crc;
    cryptFrame(reply, DES_ENCRYPT);
    keys[key].replyReady = 1;
    return 1;
}

/* the key's answer to the last command frame */
int HidD_GetFeature(void *handle, unsigned char *report, uint32_t length)
{
    int key = keyOf(handle);

    if (key < 0 || length != REPORT_SIZE || !keys[key].replyReady)
        return 0;
    memcpy(report + 1, keys[key].reply, FRAME_SIZE);
    keys[key].replyReady = 0;
    return 1;
}
