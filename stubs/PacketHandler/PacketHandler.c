/*
 * Stand-in for the native PacketHandler.dll (built as libPacketHandler.so for Mono on Linux).
 * Only what the client imports (Common/src/Models/PacketHandlerDLL.cs): DecompressAudio and
 * SetEncryptionKey, for the agreed audio packet layout, all little-endian:
 *   off 0 uint32 magic 'P','H','A','1' | off 4 uint64 session_id | off 12 uint64 sender_id
 *   off 20 uint64 sequence_id | off 28 uint64 time | off 36 int32 is_encrypted
 *   off 40 int32 audio_length (0..30000) | off 44 audio bytes
 * Encrypted audio byte i = plain[i] XOR key[sequence_id % keyCount][i % 32]; with no keys set an
 * encrypted payload is passed through unchanged.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define PACKET_MAGIC 0x31414850u
#define HEADER_SIZE 44
#define MAX_AUDIO 30000
#define KEY_SIZE 32

static unsigned char *keys;
static int key_count;

static uint32_t read_u32(const unsigned char *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static uint64_t read_u64(const unsigned char *p)
{
    return (uint64_t)read_u32(p) | (uint64_t)read_u32(p + 4) << 32;
}

void SetEncryptionKey(void *in_keys, int keyCount)
{
    free(keys);
    keys = NULL;
    key_count = 0;
    if (keyCount <= 0)
        return;
    keys = malloc((size_t)keyCount * KEY_SIZE);
    if (keys == NULL)
        return;
    memcpy(keys, in_keys, (size_t)keyCount * KEY_SIZE);
    key_count = keyCount;
}

void DecompressAudio(void *in, unsigned char *out_audio, uint64_t *sessionID, uint64_t *senderID,
                     uint64_t *seqId, uint64_t *time, int *size, int *is_encrypted)
{
    const unsigned char *p = in;
    int32_t length;
    int i;

    if (read_u32(p) != PACKET_MAGIC)
    {
        *size = -1;
        return;
    }
    length = (int32_t)read_u32(p + 40);
    if (length < 0 || length > MAX_AUDIO)
    {
        *size = -1;
        return;
    }

    *sessionID = read_u64(p + 4);
    *senderID = read_u64(p + 12);
    *seqId = read_u64(p + 20);
    *time = read_u64(p + 28);
    *is_encrypted = (int32_t)read_u32(p + 36);

    memcpy(out_audio, p + HEADER_SIZE, (size_t)length);
    if (*is_encrypted == 1 && key_count > 0)
    {
        const unsigned char *key = keys + (size_t)(*seqId % (uint64_t)key_count) * KEY_SIZE;
        for (i = 0; i < length; i++)
            out_audio[i] ^= key[i % KEY_SIZE];
    }
    *size = length;
}
