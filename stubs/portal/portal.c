/* A stand-in for a toy portal on USB, for machines that have none. It is not libusb: built as
 * libusb-1.0.so.0 and found through LD_LIBRARY_PATH, it answers the libusb calls that UIProject
 * makes as one attached portal would. PORTAL=infinity or PORTAL=dimensions chooses the portal's
 * kind, anything else attaches none. Each report sent to it is appended as one line of hex to
 * the file named by PORTAL_LOG, or to standard error when that is unset. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct libusb_device_descriptor
{
    unsigned char bLength, bDescriptorType;
    unsigned short bcdUSB;
    unsigned char bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    unsigned short idVendor, idProduct, bcdDevice;
    unsigned char iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
};

static char context, device, handle;
static unsigned short product; /* the attached portal's product id, 0 for none */
static int driver_attached, claimed;

int libusb_init(void **ctx)
{
    if (ctx)
    {
        *ctx = &context;
    }
    return 0;
}

void libusb_exit(void *ctx)
{
}

int libusb_get_device_list(void *ctx, void ***list)
{
    const char *kind = getenv("PORTAL");
    product = !kind ? 0 : !strcmp(kind, "infinity") ? 0x0129 : !strcmp(kind, "dimensions") ? 0x0241 : 0;
    *list = calloc(2, sizeof(void *));
    (*list)[0] = product ? &device : NULL;
    return product ? 1 : 0;
}

void libusb_free_device_list(void **list, int unref_devices)
{
    free(list);
}

int libusb_get_device_descriptor(void *dev, struct libusb_device_descriptor *desc)
{
    memset(desc, 0, sizeof *desc);
    desc->bLength = 18;
    desc->bDescriptorType = 1;
    desc->idVendor = 0x0E6F;
    desc->idProduct = product;
    desc->iProduct = 2;
    desc->bNumConfigurations = 1;
    return 0;
}

/* Each open finds the kernel's driver bound to interface 0, as on a portal just plugged in. */
int libusb_open(void *dev, void **dev_handle)
{
    *dev_handle = &handle;
    driver_attached = 1;
    claimed = 0;
    return 0;
}

void libusb_close(void *dev_handle)
{
    claimed = 0;
}

int libusb_kernel_driver_active(void *dev_handle, int interface_number)
{
    return interface_number == 0 && driver_attached;
}

int libusb_detach_kernel_driver(void *dev_handle, int interface_number)
{
    if (interface_number != 0 || !driver_attached)
    {
        return -5; /* LIBUSB_ERROR_NOT_FOUND */
    }
    driver_attached = 0;
    return 0;
}

int libusb_claim_interface(void *dev_handle, int interface_number)
{
    if (interface_number != 0)
    {
        return -5; /* LIBUSB_ERROR_NOT_FOUND */
    }
    if (driver_attached)
    {
        return -6; /* LIBUSB_ERROR_BUSY */
    }
    claimed = 1;
    return 0;
}

int libusb_get_string_descriptor_ascii(void *dev_handle, unsigned char desc_index, unsigned char *data, int length)
{
    if (desc_index != 2)
    {
        return -9; /* LIBUSB_ERROR_PIPE: the device has no such string */
    }
    return snprintf((char *)data, length, "Stand-in %s portal", product == 0x0129 ? "Infinity" : "Dimensions");
}

int libusb_bulk_transfer(void *dev_handle, unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned int timeout)
{
    const char *path = getenv("PORTAL_LOG");
    FILE *log;
    if (endpoint != 0x01 || !claimed)
    {
        return -1; /* LIBUSB_ERROR_IO */
    }
    log = path ? fopen(path, "a") : stderr;
    if (!log)
    {
        return -1;
    }
    for (int i = 0; i < length; i++)
    {
        fprintf(log, i ? " %02x" : "%02x", data[i]);
    }
    fputc('\n', log);
    if (log != stderr)
    {
        fclose(log);
    }
    *transferred = length;
    return 0;
}

const char *libusb_error_name(int error_code)
{
    switch (error_code)
    {
    case 0: return "LIBUSB_SUCCESS";
    case -1: return "LIBUSB_ERROR_IO";
    case -5: return "LIBUSB_ERROR_NOT_FOUND";
    case -6: return "LIBUSB_ERROR_BUSY";
    case -9: return "LIBUSB_ERROR_PIPE";
    default: return "**UNKNOWN**";
    }
}

const char *libusb_strerror(int error_code)
{
    switch (error_code)
    {
    case 0: return "Success";
    case -1: return "Input/Output Error";
    case -5: return "Entity not found";
    case -6: return "Resource busy";
    case -9: return "Pipe error";
    default: return "Unknown error";
    }
}
