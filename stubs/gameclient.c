/*
 * Stand-in for the game client whose memory Security reads: not the game, only a process that
 * holds its live-match data where the program looks for it, at fixed addresses below 0x7FFF0000.
 * Run as `gameclient MATCHES_FILE`; it prints "ready" once its memory is laid out, then runs until
 * stopped. It holds:
 *   - RECORDS, a 0x10000-byte block with the records of the matches on the page on show, one
 *     after another with zeros between them: a 4-byte header (0x0A, a length, the mode, 0x08),
 *     then each player as the team tag (0x72 side 1, 0x7A side 2), a length, 0x09, the 8-byte
 *     SteamID, 0x12, the name's length, the name, 0x18 and a hero byte;
 *   - the live-match list at LIST, 0x800 into a page of LIST_BLOCK, the largest of its private
 *     blocks: 0 at +0xDE8, 0x00000000FFFFFFFF at +0xDF0, the update time (a float) at +0xE44 and
 *     +0xE48, the first match's index on the page at +0xE2C and the zero-based page at +0xE58;
 *   - two small blocks, as a client's globals: GLOBAL_LIST holds the list's address at +0x10, and
 *     GLOBAL_GLOBALS holds GLOBAL_LIST's start at +0x20.
 * A few times a second it compares the update time at +0xE48 with its clock; when that is 30
 * seconds or more behind, it writes the page that +0xE58 names (six matches a page) into RECORDS,
 * sets +0xE2C and writes its clock into +0xE44 and +0xE48.
 *
 * The matches file holds a match a line: its mode (2 All Pick; 1, 3, 4, 5 or 6 another mode), then
 * each player as STEAMID:SIDE:NAME, separated by spaces. Lines starting with # are skipped.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>
#include <unistd.h>

#define RECORDS         0x20000000u
#define RECORDS_SIZE    0x10000u
#define LIST_BLOCK      0x30000000u
#define LIST_BLOCK_SIZE 0x100000u
#define LIST            (LIST_BLOCK + 0x5800u)
#define GLOBAL_LIST     0x41000000u
#define GLOBAL_GLOBALS  0x41100000u
#define SMALL_SIZE      0x1000u

#define MATCHES_PER_PAGE 6
#define MAX_PLAYERS      10

#define AT(address, type) (*(type *)(uintptr_t)(address))

typedef struct
{
    int mode;
    int count;
    struct
    {
        uint64_t steamID;
        int side;
        char name[128];
    } players[MAX_PLAYERS];
} Match;

static Match *matches;
static int matchCount;

static void load_matches(const char *filename)
{
    char line[4096];
    FILE *file = fopen(filename, "r");
    if (!file)
    {
        perror(filename);
        exit(1);
    }
    while (fgets(line, sizeof line, file))
    {
        Match match = { 0 };
        char *word = strtok(line, " \t\r\n");
        if (!word || word[0] == '#')
            continue;
        match.mode = atoi(word);
        while ((word = strtok(NULL, " \t\r\n")) && match.count < MAX_PLAYERS)
        {
            char *side = strchr(word, ':');
            char *name = side ? strchr(side + 1, ':') : NULL;
            if (!name)
                continue;
            match.players[match.count].steamID = strtoull(word, NULL, 0);
            match.players[match.count].side = atoi(side + 1);
            snprintf(match.players[match.count].name, sizeof match.players[0].name, "%s", name + 1);
            match.count++;
        }
        matches = realloc(matches, (matchCount + 1) * sizeof *matches);
        matches[matchCount++] = match;
    }
    fclose(file);
}

static void map_block(uint32_t address, uint32_t size)
{
    void *block = mmap((void *)(uintptr_t)address, size, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
    if (block != (void *)(uintptr_t)address)
    {
        fprintf(stderr, "cannot map 0x%08X\n", address);
        exit(1);
    }
}

static float clock_now(void)
{
    static struct timespec start;
    struct timespec now;
    if (!start.tv_sec)
        clock_gettime(CLOCK_MONOTONIC, &start);
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (float)(now.tv_sec - start.tv_sec) + (now.tv_nsec - start.tv_nsec) / 1e9f;
}

static void write_page(int page)
{
    unsigned char *p = (unsigned char *)(uintptr_t)RECORDS;
    memset(p, 0, RECORDS_SIZE);
    for (int m = page * MATCHES_PER_PAGE; m >= 0 && m < matchCount && m < (page + 1) * MATCHES_PER_PAGE; m++)
    {
        unsigned char *header = p;
        *p++ = 0x0A;
        p++;
        *p++ = (unsigned char)matches[m].mode;
        *p++ = 0x08;
        for (int i = 0; i < matches[m].count; i++)
        {
            size_t nameLength = strlen(matches[m].players[i].name);
            *p++ = matches[m].players[i].side == 1 ? 0x72 : 0x7A;
            *p++ = (unsigned char)(13 + nameLength);
            *p++ = 0x09;
            memcpy(p, &matches[m].players[i].steamID, 8);
            p += 8;
            *p++ = 0x12;
            *p++ = (unsigned char)nameLength;
            memcpy(p, matches[m].players[i].name, nameLength);
            p += nameLength;
            *p++ = 0x18;
            *p++ = (unsigned char)(i + 1);
        }
        header[1] = (unsigned char)(p - header - 2);
        p += 32;
    }
    AT(LIST + 0xE2C, int32_t) = page * MATCHES_PER_PAGE;
    AT(LIST + 0xE44, float) = AT(LIST + 0xE48, float) = clock_now();
}

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: %s MATCHES_FILE\n", argv[0]);
        return 2;
    }
    load_matches(argv[1]);
    map_block(RECORDS, RECORDS_SIZE);
    map_block(LIST_BLOCK, LIST_BLOCK_SIZE);
    map_block(GLOBAL_LIST, SMALL_SIZE);
    map_block(GLOBAL_GLOBALS, SMALL_SIZE);
    AT(LIST + 0xDE8, int64_t) = 0;
    AT(LIST + 0xDF0, int64_t) = 0x00000000FFFFFFFFLL;
    AT(LIST + 0xE58, int32_t) = 0;
    AT(GLOBAL_LIST + 0x10, uint32_t) = LIST;
    AT(GLOBAL_GLOBALS + 0x20, uint32_t) = GLOBAL_LIST;
    write_page(0);
    printf("ready\n");
    fflush(stdout);

    for (;;)
    {
        usleep(250000);
        if (clock_now() - AT(LIST + 0xE48, float) >= 30)
        {
            /* The request's round trip before the new page arrives. */
            usleep(200000);
            write_page(AT(LIST + 0xE58, int32_t));
        }
    }
}
