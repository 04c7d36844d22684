/*
 * Stand-in for the PCIe cards, their native update client (libUpdateClient) and their AVSL board
 * library (libAVSL): both libraries are built from this file. The cards are read from the plain
 * text file named by the environment variable PCI_CARDS:
 *
 *   card <bus location, hex> <vendor/device id, hex>
 *   <tag>=<value>       one line per tag, returned in this order (ProductName, SerialNumber,
 *                       PcbNumber, SubsysID, Manufacturer, HardwareVersion, one per component)
 *   fail                optional: the card fails its update
 *   refuse              optional: the card refuses to start its update
 *
 * After Connect, UpdateClient_GetFirstTag starts the tags and UpdateClient_GetNextTag goes on.
 *
 * What a card changes lives beside that file: <file>.<BUS>.register (its CRTC3_ECO register, read
 * by the Sv2Cmd stand-in), <file>.<BUS>.versions (component versions after an update) and
 * <file>.<BUS>.store/ (the files it was sent).
 */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { STATUS_OK = 0, STATUS_FAIL = 1 };
enum { MAX_CARDS = 16, MAX_TAGS = 64, LINE = 512 };

typedef unsigned int (*update_callback)(unsigned int device, unsigned int event, unsigned int data, void *context);

struct card {
    unsigned int bus, id;
    int fail, refuse, tag_count;
    char tags[MAX_TAGS][LINE];
};

static update_callback callbacks[MAX_CARDS];
static int next_tag[MAX_CARDS];
static char tag_text[MAX_CARDS][LINE];

static void state_path(char *path, unsigned int bus, const char *what)
{
    snprintf(path, LINE, "%s.%X.%s", getenv("PCI_CARDS"), bus, what);
}

static void chomp(char *line)
{
    line[strcspn(line, "\r\n")] = 0;
}

/* Sets the tag "name=value", replacing the value of a tag of that name. */
static void set_tag(struct card *card, const char *line)
{
    size_t name_length = strcspn(line, "=");
    for (int i = 0; i < card->tag_count; i++)
        if (strncmp(card->tags[i], line, name_length + 1) == 0) {
            snprintf(card->tags[i], LINE, "%s", line);
            return;
        }
    if (card->tag_count < MAX_TAGS)
        snprintf(card->tags[card->tag_count++], LINE, "%s", line);
}

/* Reads the cards file and each card's versions; returns the card count. */
static int read_cards(struct card *cards)
{
    const char *file = getenv("PCI_CARDS");
    FILE *in = file ? fopen(file, "r") : NULL;
    char line[LINE];
    int count = 0;
    if (!in)
        return 0;
    while (fgets(line, sizeof line, in)) {
        chomp(line);
        if (strncmp(line, "card ", 5) == 0 && count < MAX_CARDS) {
            memset(&cards[count], 0, sizeof cards[count]);
            sscanf(line + 5, "%x %x", &cards[count].bus, &cards[count].id);
            count++;
        } else if (count > 0 && strcmp(line, "fail") == 0) {
            cards[count - 1].fail = 1;
        } else if (count > 0 && strcmp(line, "refuse") == 0) {
            cards[count - 1].refuse = 1;
        } else if (count > 0 && strchr(line, '=')) {
            set_tag(&cards[count - 1], line);
        }
    }
    fclose(in);
    for (int i = 0; i < count; i++) {
        char path[LINE];
        state_path(path, cards[i].bus, "versions");
        FILE *versions = fopen(path, "r");
        while (versions && fgets(line, sizeof line, versions)) {
            chomp(line);
            set_tag(&cards[i], line);
        }
        if (versions)
            fclose(versions);
    }
    return count;
}

/* Reads the cards under one lock, copies card "index" when there is one; returns the count. */
static int get_cards(unsigned int index, struct card *card)
{
    static struct card cards[MAX_CARDS];
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&lock);
    int count = read_cards(cards);
    if (card && index < (unsigned int)count)
        *card = cards[index];
    pthread_mutex_unlock(&lock);
    return count;
}

static int get_card(unsigned int index, struct card *card)
{
    return index < (unsigned int)get_cards(index, card);
}

static const char *tag_value(const struct card *card, const char *name)
{
    size_t length = strlen(name);
    for (int i = 0; i < card->tag_count; i++)
        if (strncmp(card->tags[i], name, length) == 0 && card->tags[i][length] == '=')
            return card->tags[i] + length + 1;
    return "";
}

static void write_register(unsigned int bus, const char *value)
{
    char path[LINE];
    state_path(path, bus, "register");
    FILE *out = fopen(path, "w");
    if (out) {
        fprintf(out, "%s\n", value);
        fclose(out);
    }
}

/* Appends "name=version" for each <Name> of the package descriptions in the card's store. */
static void install_package_versions(unsigned int bus)
{
    char store[LINE], path[2 * LINE], versions_path[LINE];
    state_path(store, bus, "store");
    state_path(versions_path, bus, "versions");
    DIR *dir = opendir(store);
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        size_t length = strlen(entry->d_name);
        if (length < 4 || strcmp(entry->d_name + length - 4, ".xml") != 0)
            continue;
        snprintf(path, sizeof path, "%s/%s", store, entry->d_name);
        FILE *in = fopen(path, "r"), *out = fopen(versions_path, "a");
        char text[65536];
        size_t size = in ? fread(text, 1, sizeof text - 1, in) : 0;
        text[size] = 0;
        for (char *name = strstr(text, "<Name>"); name && out; name = strstr(name + 1, "<Name>")) {
            char *name_end = strstr(name, "</Name>"), *version = strstr(name, "<Version>");
            char *next = strstr(name + 1, "<Name>");
            if (name_end && version && (!next || version < next))
                fprintf(out, "%.*s=%.*s\n", (int)(name_end - name - 6), name + 6,
                        (int)strcspn(version + 9, "<"), version + 9);
        }
        if (in)
            fclose(in);
        if (out)
            fclose(out);
    }
    if (dir)
        closedir(dir);
}

static void send_message(unsigned int index, const char *text)
{
    if (callbacks[index])
        callbacks[index](index, 1, 0, (void *)text);
    usleep(200000);
}

/* The card's side of an update, run on its own thread after UpdateClient_DoUpdate returns. */
static void *run_update(void *argument)
{
    unsigned int index = (unsigned int)(size_t)argument;
    struct card card;
    if (!get_card(index, &card))
        return NULL;
    usleep(500000);
    write_register(card.bus, "0x80000000");
    send_message(index, "Checking the update package");
    send_message(index, "Update required");
    send_message(index, "Writing (50%)");
    send_message(index, "Writing (100%)");
    if (card.fail) {
        write_register(card.bus, "0xE0000000");
        send_message(index, "Update FAILED (flash write error)");
    } else {
        install_package_versions(card.bus);
        write_register(card.bus, "0xC0000000");
        send_message(index, "UPDATE_COMPLETE");
    }
    return NULL;
}

unsigned int GetDeviceCount(void)
{
    return (unsigned int)get_cards(0, NULL);
}

int Connect(unsigned int index, update_callback callback, void *context)
{
    struct card card;
    if (index >= MAX_CARDS || !get_card(index, &card))
        return STATUS_FAIL;
    callbacks[index] = callback;
    next_tag[index] = -1;
    return STATUS_OK;
}

int Disconnect(unsigned int index)
{
    return STATUS_OK;
}

int UpdateClient_GetBoardInformation(unsigned int index, unsigned int *bus, unsigned int *id)
{
    struct card card;
    if (!get_card(index, &card))
        return STATUS_FAIL;
    *bus = card.bus;
    *id = card.id;
    return STATUS_OK;
}

int UpdateClient_GetNextTag(unsigned int index, unsigned short *tag, unsigned int *size, char **data)
{
    struct card card;
    if (next_tag[index] < 0 || !get_card(index, &card) || next_tag[index] >= card.tag_count)
        return STATUS_FAIL;
    *tag = (unsigned short)next_tag[index];
    snprintf(tag_text[index], LINE, "%s", card.tags[next_tag[index]++]);
    *size = (unsigned int)strlen(tag_text[index]);
    *data = tag_text[index];
    return STATUS_OK;
}

int UpdateClient_GetFirstTag(unsigned int index, unsigned short *tag, unsigned int *size, char **data)
{
    if (index >= MAX_CARDS)
        return STATUS_FAIL;
    next_tag[index] = 0;
    return UpdateClient_GetNextTag(index, tag, size, data);
}

int UpdateClient_SetSystemDate(unsigned int index, const char *date, unsigned int flags)
{
    struct card card;
    return get_card(index, &card) ? STATUS_OK : STATUS_FAIL;
}

int UpdateClient_SendUpdateFile(unsigned int index, const char *file)
{
    struct card card;
    char store[LINE], copy[2 * LINE], buffer[65536];
    const char *name = strrchr(file, '/');
    FILE *in, *out;
    size_t size;
    if (!get_card(index, &card) || !(in = fopen(file, "rb")))
        return STATUS_FAIL;
    state_path(store, card.bus, "store");
    mkdir(store, 0755);
    snprintf(copy, sizeof copy, "%s/%s", store, name ? name + 1 : file);
    if (!(out = fopen(copy, "wb"))) {
        fclose(in);
        return STATUS_FAIL;
    }
    while ((size = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, size, out);
    fclose(in);
    fclose(out);
    return STATUS_OK;
}

int UpdateClient_DoUpdate(unsigned int index, unsigned int parameters)
{
    struct card card;
    pthread_t thread;
    if (!get_card(index, &card) || card.refuse || pthread_create(&thread, NULL, run_update, (void *)(size_t)index) != 0)
        return STATUS_FAIL;
    pthread_detach(thread);
    return STATUS_OK;
}

int UpdateClient_Reboot(unsigned int index, unsigned int flags)
{
    return STATUS_OK;
}

int UpdateClient_ResetMaintenanceMode(unsigned int index)
{
    return STATUS_OK;
}

int avslGetBoardCount(unsigned int *count)
{
    *count = GetDeviceCount();
    return 0;
}

/* Each card is one board: its serial number stands in the serial and SDI strings. */
int avslGetBoardInfo(unsigned int index, char *serial, char *sdi, char *board, char *device, char *mac,
                     unsigned int *board_id, unsigned int *board_count)
{
    struct card card;
    if (!get_card(index, &card))
        return 1;
    snprintf(serial, 32, "%s", tag_value(&card, "SerialNumber"));
    snprintf(sdi, 32, "%s", tag_value(&card, "SerialNumber"));
    snprintf(board, 32, "%s", tag_value(&card, "ProductName"));
    device[0] = mac[0] = 0;
    *board_id = index;
    *board_count = GetDeviceCount();
    return 0;
}

int avslRebootInMaintenanceMode(unsigned int index)
{
    struct card card;
    return get_card(index, &card) ? 0 : 1;
}
