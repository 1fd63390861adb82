/*
 * Stand-in for the Windows functions the program imports (kernel32 GetConsoleWindow, user32
 * ShowWindow and SetForegroundWindow, Advapi32 CryptEnumProviders), for running under Mono on
 * Linux. RequestGenerator.exe.config maps those DLLs to this library.
 *
 * There is no console window: GetConsoleWindow gives 0, and ShowWindow and SetForegroundWindow
 * change nothing. CryptEnumProviders enumerates the providers registered as Windows keeps them,
 * one key each under HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider, read from Mono's
 * registry folder ($MONO_REGISTRY_PATH, else /etc/mono/registry), in sorted order.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *GetConsoleWindow(void) { return 0; }

int ShowWindow(void *hWnd, int nCmdShow) { return 0; }

int SetForegroundWindow(void *hWnd) { return 0; }

static int is_key(const struct dirent *d)
{
    return d->d_type == DT_DIR && d->d_name[0] != '.';
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* The provider type is the key's "Type" value, kept by Mono in values.xml. */
static int provider_type(const char *key)
{
    char path[4096], text[4096];
    int type = 0;
    snprintf(path, sizeof path, "%s/values.xml", key);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    char *value = strstr(text, "name=\"Type\"");
    if (value && (value = strchr(value, '>')))
        type = atoi(value + 1);
    return type;
}

int CryptEnumProviders(int dwIndex, void *pdwReserved, int dwFlags, int *pdwProvType, char *pszProvName, int *pcbProvName)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char folder[4096], key[4096];
    struct dirent **names;
    int count, found = 0, i;

    snprintf(folder, sizeof folder, "%s/LocalMachine/software/microsoft/cryptography/defaults/provider", root ? root : "/etc/mono/registry");
    count = scandir(folder, &names, is_key, by_name);
    for (i = 0; i < count; i++)
    {
        if (i == dwIndex)
        {
            int needed = (int)strlen(names[i]->d_name) + 1;
            snprintf(key, sizeof key, "%s/%s", folder, names[i]->d_name);
            *pdwProvType = provider_type(key);
            /* A null buffer asks only for the length, terminating zero included. */
            found = pszProvName == NULL || *pcbProvName >= needed;
            if (found && pszProvName)
                memcpy(pszProvName, names[i]->d_name, needed);
            *pcbProvName = needed;
        }
        free(names[i]);
    }
    if (count >= 0)
        free(names);
    return found;
}
