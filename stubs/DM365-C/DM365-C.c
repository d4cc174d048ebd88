/* Stand-in for the maker's DM365-C.dll (Windows only): the UVC extension unit of one MonsterX Live
   device, reached through its capture filter. It keeps the device's properties, checks the firmware
   packets that it is sent and answers the status that the updater waits for. */
#include <stdint.h>

#define PROPERTY_FIRMWARE 14
#define PROPERTY_STATUS 15

#define STATUS_FLASHED 0x00
#define STATUS_ACCEPTED 0x02
#define STATUS_CRC_ERROR 0x03

static int properties[16] = {
    0,
    0,      /* 1: lens correction, face detection */
    0x0502, /* 2: firmware version 2.5, low byte first */
    0,      /* 3: temporal noise filter */
    8000,   /* 4: H.264 bit rate in kbit/s */
    0,      /* 5: H.264 resolution */
    0,      /* 6: ROI, flip */
    30,     /* 7: frame rate */
    0,      /* 8: black level calibration */
    0,      /* 9: power saving mode */
    0, 0, 0,
    1,      /* 13: LED indication */
    0,      /* 14: firmware packets */
    STATUS_FLASHED
};

/* Packets accepted since the last write to flash, which follows every fourth. */
static int accepted;

static int known(const void *filter, int property_id)
{
    return filter != 0 && property_id >= 1 && property_id <= 15;
}

int get_uvc_extension_property_value(void *filter, int property_id)
{
    if (!known(filter, property_id))
        return -1;
    int value = properties[property_id];
    if (property_id == PROPERTY_STATUS && value == STATUS_ACCEPTED && accepted == 4) {
        accepted = 0;
        properties[PROPERTY_STATUS] = STATUS_FLASHED;
    }
    return value;
}

int set_uvc_extension_property_value(void *filter, int property_id, uint8_t byte1, uint8_t byte0)
{
    if (!known(filter, property_id))
        return -1;
    properties[property_id] = byte1 << 8 | byte0;
    return 0;
}

uint32_t crc_check(const uint8_t *bytes, int length)
{
    uint32_t crc = 0xFFFFFFFFu;
    for (int i = 0; i < length; i++) {
        crc ^= bytes[i];
        for (int k = 0; k < 8; k++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
}

/* One packet: 0xA0, 0xFD (kernel) or 0xFE (file system), count, index, size (payload + 12),
   payload, CRC-32 of the payload; all numbers big-endian. */
int write_to_uvc_extension(void *filter, int property, const uint8_t *bytes, int length, int64_t *length_returned)
{
    if (filter == 0 || property != PROPERTY_FIRMWARE || length < 12)
        return -1;
    int size = bytes[6] << 8 | bytes[7];
    int ok = bytes[0] == 0xA0 && (bytes[1] == 0xFD || bytes[1] == 0xFE) && size >= 12 && size <= length;
    if (ok) {
        const uint8_t *crc = bytes + size - 4;
        ok = ((uint32_t)crc[0] << 24 | crc[1] << 16 | crc[2] << 8 | crc[3]) == crc_check(bytes + 8, size - 12);
    }
    if (ok) {
        if ((bytes[4] << 8 | bytes[5]) == 0)
            accepted = 0;
        accepted++;
    }
    properties[PROPERTY_STATUS] = ok ? STATUS_ACCEPTED : STATUS_CRC_ERROR;
    *length_returned = length;
    return 0;
}
