/* Stand-in for the calls that DesktopPlayers makes into Windows' user32.dll and kernel32.dll, for
 * Mono off Windows (mapped by dllmap lines in DesktopPlayers.exe.config).
 * user32: the windows of the stand-in desktop, a folder (env DESKTOP_STUB, else desktop-stub under
 * the temp folder) with one file a window, named by its handle number: the owning pid, the title,
 * then one line an element.
 * kernel32: real reads of another process's memory with process_vm_readv. */
#define _GNU_SOURCE
#include <dirent.h>
#include <iconv.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/uio.h>
#include <unistd.h>

typedef int (*EnumWindowCallback)(intptr_t handle, intptr_t parameter);

static void Desktop(char *path, size_t size)
{
    const char *folder = getenv("DESKTOP_STUB"), *temp = getenv("TMPDIR");
    if (folder) snprintf(path, size, "%s", folder);
    else snprintf(path, size, "%s/desktop-stub", temp ? temp : "/tmp");
}

/* Reads line `index` of the window's file (0 the pid, 1 the title) without its newline. */
static int WindowLine(intptr_t handle, int index, char *line, size_t size)
{
    char path[4096];
    Desktop(path, sizeof path);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%ld", (long)handle);
    FILE *file = fopen(path, "r");
    int found = 0;
    if (!file) return 0;
    for (int i = 0; i <= index && (found = fgets(line, (int)size, file) != NULL); i++) { }
    fclose(file);
    if (found) line[strcspn(line, "\r\n")] = 0;
    return found;
}

int IsWindow(intptr_t handle)
{
    char line[64];
    return handle != 0 && WindowLine(handle, 0, line, sizeof line);
}

int GetWindowText(intptr_t handle, uint16_t *text, int max)
{
    char title[2048];
    if (max <= 0) return 0;
    text[0] = 0;
    if (!WindowLine(handle, 1, title, sizeof title)) return 0;
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    char *in = title, *out = (char *)text;
    size_t left = strlen(title), room = (size_t)(max - 1) * 2;
    iconv(convert, &in, &left, &out, &room);
    iconv_close(convert);
    int length = (int)((out - (char *)text) / 2);
    text[length] = 0;
    return length;
}

uint32_t GetWindowThreadProcessId(intptr_t handle, int32_t *pid)
{
    char line[64];
    int owner = WindowLine(handle, 0, line, sizeof line) ? atoi(line) : 0;
    if (pid) *pid = owner;
    return (uint32_t)owner;
}

static int Ascending(const void *a, const void *b)
{
    intptr_t x = *(const intptr_t *)a, y = *(const intptr_t *)b;
    return (x > y) - (x < y);
}

/* Calls back with each window in ascending handle order until the callback returns false. */
int EnumWindows(EnumWindowCallback callback, intptr_t parameter)
{
    char path[4096];
    intptr_t handles[1024];
    size_t count = 0;
    Desktop(path, sizeof path);
    DIR *folder = opendir(path);
    if (!folder) return 1;
    for (struct dirent *entry; count < 1024 && (entry = readdir(folder)) != NULL;)
        if (strspn(entry->d_name, "0123456789") == strlen(entry->d_name) && entry->d_name[0])
            handles[count++] = (intptr_t)atol(entry->d_name);
    closedir(folder);
    qsort(handles, count, sizeof handles[0], Ascending);
    for (size_t i = 0; i < count; i++)
        if (!callback(handles[i], parameter)) break;
    return 1;
}

/* The handle of a process is its pid. */
intptr_t OpenProcess(uint32_t access, int inherit, int32_t pid)
{
    return pid > 0 && kill(pid, 0) == 0 ? pid : 0;
}

int ReadProcessMemory(intptr_t process, intptr_t address, void *data, int32_t size, intptr_t *read)
{
    struct iovec local = { data, (size_t)size }, remote = { (void *)address, (size_t)size };
    ssize_t count = process_vm_readv((pid_t)process, &local, 1, &remote, 1, 0);
    *read = count < 0 ? 0 : count;
    return count == size;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}
