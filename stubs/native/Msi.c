/*
 * Stand-in for Windows Installer (Msi.dll), only the calls UpdateHelper makes, with UTF-16 strings.
 * A package is a text file of Property=Value lines (ProductCode, ProductVersion, UpgradeCode).
 * INSTALL records the handle's properties as one line of tab-separated Property=Value fields in
 * products.txt, the list of installed products, in the folder $ZALDEVIO_MSI_DIR
 * (default $HOME/.local/share/Msi). The log set by MsiEnableLog is written in UTF-16LE.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPEN_FAILED 110
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_NOT_CALLED 1626

typedef struct
{
    int count;
    char **names;
    char **values;
} package;

static int ui_level = 1;
static int log_mode;
static char *log_path;
static int log_truncate;

/* UTF-16 to a malloc'd UTF-8 string. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
        {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 units; writes at most max units to out (if not NULL), returns the count needed. */
static size_t to_utf16(const char *s, uint16_t *out, size_t max)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (out && n + 1 < max)
            {
                out[n] = 0xD800 + ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            }
            n += 2;
        }
        else
        {
            if (out && n < max)
                out[n] = c;
            n++;
        }
    }
    return n;
}

/* Copies value into a caller's buffer of *size characters, as Windows Installer does. */
static int copy_out(const char *value, uint16_t *buf, int *size)
{
    int needed = (int)to_utf16(value, NULL, 0);
    if (buf == NULL || needed >= *size)
    {
        *size = needed;
        return ERROR_MORE_DATA;
    }
    to_utf16(value, buf, needed);
    buf[needed] = 0;
    *size = needed;
    return 0;
}

static void set(package *pkg, const char *name, const char *value)
{
    for (int i = 0; i < pkg->count; i++)
        if (strcmp(pkg->names[i], name) == 0)
        {
            free(pkg->values[i]);
            pkg->values[i] = strdup(value);
            return;
        }
    pkg->names = realloc(pkg->names, (pkg->count + 1) * sizeof(char *));
    pkg->values = realloc(pkg->values, (pkg->count + 1) * sizeof(char *));
    pkg->names[pkg->count] = strdup(name);
    pkg->values[pkg->count] = strdup(value);
    pkg->count++;
}

static const char *get(const package *pkg, const char *name)
{
    for (int i = 0; i < pkg->count; i++)
        if (strcmp(pkg->names[i], name) == 0)
            return pkg->values[i];
    return NULL;
}

static void free_package(package *pkg)
{
    for (int i = 0; i < pkg->count; i++)
    {
        free(pkg->names[i]);
        free(pkg->values[i]);
    }
    free(pkg->names);
    free(pkg->values);
    free(pkg);
}

/* Splits text into Property=Value fields at each separator (newline in a package, tab in the list). */
static void parse_fields(package *pkg, char *text, const char *separators)
{
    for (char *field = strtok(text, separators); field; field = strtok(NULL, separators))
    {
        char *eq = strchr(field, '=');
        if (eq == NULL)
            continue;
        *eq = 0;
        set(pkg, field, eq + 1);
    }
}

static char *folder(void)
{
    static char path[4096];
    const char *dir = getenv("ZALDEVIO_MSI_DIR");
    if (dir && *dir)
        snprintf(path, sizeof path, "%s", dir);
    else
        snprintf(path, sizeof path, "%s/.local/share/Msi", getenv("HOME") ? getenv("HOME") : ".");
    for (char *p = path + 1; *p; p++)
        if (*p == '/')
        {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    mkdir(path, 0755);
    return path;
}

static void list_path(char *path, size_t size, const char *suffix)
{
    snprintf(path, size, "%s/products.txt%s", folder(), suffix);
}

/* Reads the installed products, one package per line; returns the count. */
static int read_products(package ***products)
{
    char path[4200], line[16384];
    int count = 0;
    *products = NULL;
    list_path(path, sizeof path, "");
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof line, f))
    {
        package *pkg = calloc(1, sizeof(package));
        parse_fields(pkg, line, "\t\r\n");
        *products = realloc(*products, (count + 1) * sizeof(package *));
        (*products)[count++] = pkg;
    }
    fclose(f);
    return count;
}

static void free_products(package **products, int count)
{
    for (int i = 0; i < count; i++)
        free_package(products[i]);
    free(products);
}

static void log_line(const char *text)
{
    if (log_path == NULL || log_mode == 0)
        return;
    FILE *f = fopen(log_path, log_truncate ? "wb" : "ab");
    if (f == NULL)
        return;
    log_truncate = 0;
    fseek(f, 0, SEEK_END);
    if (ftell(f) == 0)
        fwrite("\xFF\xFE", 1, 2, f);
    size_t n = to_utf16(text, NULL, 0);
    uint16_t *units = malloc((n + 1) * sizeof(uint16_t));
    to_utf16(text, units, n);
    units[n] = '\n';
    for (size_t i = 0; i <= n; i++)
    {
        fputc(units[i] & 0xFF, f);
        fputc(units[i] >> 8, f);
    }
    free(units);
    fclose(f);
}

int MsiSetInternalUI(int level, void **window)
{
    int old = ui_level;
    ui_level = level;
    return old;
}

int MsiEnableLog(int mode, const uint16_t *file, int attributes)
{
    free(log_path);
    log_path = file ? to_utf8(file) : NULL;
    log_mode = mode;
    log_truncate = !(attributes & 1);
    return 0;
}

int MsiOpenPackage(const uint16_t *path, package **handle)
{
    char *name = to_utf8(path);
    FILE *f = fopen(name, "r");
    free(name);
    if (f == NULL)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    package *pkg = calloc(1, sizeof(package));
    char *text = NULL;
    size_t length = 0;
    FILE *mem = open_memstream(&text, &length);
    int c;
    while ((c = fgetc(f)) != EOF)
        fputc(c, mem);
    fclose(mem);
    fclose(f);
    parse_fields(pkg, text, "\r\n");
    free(text);
    *handle = pkg;
    return 0;
}

int MsiCloseHandle(package *handle)
{
    free_package(handle);
    return 0;
}

int MsiSetProperty(package *handle, const uint16_t *name, const uint16_t *value)
{
    char *n = to_utf8(name), *v = to_utf8(value);
    set(handle, n, v);
    free(n);
    free(v);
    return 0;
}

int MsiGetProductProperty(package *handle, const uint16_t *property, uint16_t *buf, int *size)
{
    char *name = to_utf8(property);
    const char *value = get(handle, name);
    free(name);
    return copy_out(value ? value : "", buf, size);
}

int MsiDoAction(package *handle, const uint16_t *action)
{
    char *name = to_utf8(action), text[16384], stamp[16];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%H:%M:%S", localtime(&now));
    snprintf(text, sizeof text, "Action start %s: %s.", stamp, name);
    log_line(text);
    if (strcmp(name, "INSTALL") != 0)
    {
        free(name);
        return ERROR_FUNCTION_NOT_CALLED;
    }
    for (int i = 0; i < handle->count; i++)
    {
        snprintf(text, sizeof text, "Property(S): %s = %s", handle->names[i], handle->values[i]);
        log_line(text);
    }

    package **products;
    int count = read_products(&products);
    const char *code = get(handle, "ProductCode");
    char path[4200], temp[4200];
    list_path(path, sizeof path, "");
    list_path(temp, sizeof temp, ".new");
    FILE *f = fopen(temp, "w");
    if (f == NULL)
    {
        free_products(products, count);
        free(name);
        return ERROR_OPEN_FAILED;
    }
    for (int i = 0; i < count; i++)
    {
        const char *other = get(products[i], "ProductCode");
        if (code && other && strcasecmp(code, other) == 0)
            continue;
        for (int j = 0; j < products[i]->count; j++)
            fprintf(f, "%s%s=%s", j ? "\t" : "", products[i]->names[j], products[i]->values[j]);
        fputc('\n', f);
    }
    for (int j = 0; j < handle->count; j++)
        fprintf(f, "%s%s=%s", j ? "\t" : "", handle->names[j], handle->values[j]);
    fputc('\n', f);
    fclose(f);
    rename(temp, path);
    free_products(products, count);

    snprintf(text, sizeof text, "Action ended %s: %s. Return value 1.", stamp, name);
    log_line(text);
    free(name);
    return 0;
}

int MsiEnumRelatedProducts(const uint16_t *upgrade_code, int reserved, int index, uint16_t *buf)
{
    char *upgrade = to_utf8(upgrade_code);
    package **products;
    int count = read_products(&products), ret = ERROR_NO_MORE_ITEMS;
    for (int i = 0; i < count; i++)
    {
        const char *code = get(products[i], "UpgradeCode"), *product = get(products[i], "ProductCode");
        if (code && product && strcasecmp(code, upgrade) == 0 && index-- == 0)
        {
            int size = 39;
            ret = copy_out(product, buf, &size);
            break;
        }
    }
    free_products(products, count);
    free(upgrade);
    return ret;
}

int MsiGetProductInfo(const uint16_t *product, const uint16_t *property, uint16_t *buf, int *size)
{
    char *code = to_utf8(product), *name = to_utf8(property);
    package **products;
    int count = read_products(&products), ret = ERROR_UNKNOWN_PRODUCT;
    for (int i = 0; i < count; i++)
    {
        const char *other = get(products[i], "ProductCode");
        if (other && strcasecmp(other, code) == 0)
        {
            const char *value = get(products[i], strcmp(name, "VersionString") == 0 ? "ProductVersion" : name);
            ret = value ? copy_out(value, buf, size) : ERROR_UNKNOWN_PROPERTY;
            break;
        }
    }
    free_products(products, count);
    free(code);
    free(name);
    return ret;
}
