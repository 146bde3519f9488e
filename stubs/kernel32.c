/* Stand-in for KERNEL32.DLL on Linux: GetPrivateProfileString, the one function of it that the
   link program calls, reading an INI file as Windows does. stubs/run builds it as libkernel32.so
   and maps the program's import to it in ~/.mono/config. Section and key are matched without
   regard to case, the value is taken without the spaces around it, the default is given when the
   file, section or key is missing, and a bare file name is looked for in the Windows directory,
   named by env windir. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;

    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *fallback,
                            char *returned, int size, const char *fileName)
{
    char path[4096], line[4096], *text, *mark;
    const char *value = fallback ? fallback : "";
    int inSection = 0, length;
    FILE *file;

    if (strchr(fileName, '/') || strchr(fileName, '\\'))
        snprintf(path, sizeof path, "%s", fileName);
    else
        snprintf(path, sizeof path, "%s/%s", getenv("windir") ? getenv("windir") : ".", fileName);
    file = fopen(path, "r");
    while (file && fgets(line, sizeof line, file)) {
        text = trim(line);
        if (*text == '[' && (mark = strchr(text, ']')) != NULL) {
            *mark = '\0';
            inSection = strcasecmp(trim(text + 1), section) == 0;
        } else if (inSection && (mark = strchr(text, '=')) != NULL) {
            *mark = '\0';
            if (strcasecmp(trim(text), key) == 0) {
                value = trim(mark + 1);
                break;
            }
        }
    }
    length = strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(returned, value, length);
    returned[length] = '\0';
    if (file)
        fclose(file);
    return length;
}
