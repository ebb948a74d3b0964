/*
 * Stand-in for the device maker's native library ChipControl.dll and for the devices on the
 * network, built as libChipControl.so. It holds only the functions that src/ChipControl.cs calls.
 *
 * The network is a text file named by the environment variable CHIPCONTROL_DEVICES, one device a
 * line, fields separated by ';':
 *   snr;id;name;beckname;physicaladdress;dhcp;ip;netmask;gateway;password;username
 * An empty password or user name means the device asks for none. No variable or no file: no
 * devices.
 */
#define _DEFAULT_SOURCE
#include <arpa/inet.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_DEVICES 100
#define COPY(dst, src) strncpy(dst, src, sizeof(dst) - 1)

enum { RESULT_OK = 0, INVALID_ARGUMENT = 1, RESULT_NOT_FOUND = 2, RESULT_WRONG_PASSWORD = 3,
	RESULT_FAILED = 4, RESULT_WRONG_USERNAME = 8 };

/* DevDataRecord of src/ChipControl.cs, field for field: 808 bytes of fields, padded to 1040. */
typedef struct {
	uint32_t snr;
	char name[256];
	int32_t dhcp;
	char ip[24], netmask[24], gateway[24];
	int32_t signature;
	char targetname[256];
	char id[24];
	int32_t devindex, devmhomeidx;
	char rtosversion[24], rtosmodel[24], bootloaderversion[24], hwrevision[24];
	int32_t devicetype;
	char physicaladdress[24], beckname[24];
	uint32_t becksnr;
	char beckhwrevision[24];
	int32_t dataFlags;
	char padding[1040 - 808];
} DevDataRecord;

typedef struct {
	DevDataRecord ddr;
	char password[64], username[64];
} Device;

typedef struct {
	int count;
	Device devs[MAX_DEVICES];
} DeviceList;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t callback_done = PTHREAD_COND_INITIALIZER;
/* current is the list that the library reports; scanned is where the file is read, under lock. */
static DeviceList current, scanned;
static bool modified, scanning, stop, in_callback;
static pthread_t scan_thread;
static void (*callback)(void);

static void read_devices(DeviceList *list)
{
	const char *path = getenv("CHIPCONTROL_DEVICES");
	FILE *f = path ? fopen(path, "r") : NULL;
	char line[1024];

	memset(list, 0, sizeof(*list));
	while (f && list->count < MAX_DEVICES && fgets(line, sizeof(line), f)) {
		char *rest = line, *field[11];
		line[strcspn(line, "\r\n")] = 0;
		if (!*line)
			continue;
		for (int i = 0; i < 11; i++)
			field[i] = rest ? strsep(&rest, ";") : "";
		Device *d = &list->devs[list->count++];
		d->ddr.snr = strtoul(field[0], NULL, 10);
		COPY(d->ddr.id, field[1]);
		COPY(d->ddr.name, field[2]);
		COPY(d->ddr.beckname, field[3]);
		COPY(d->ddr.physicaladdress, field[4]);
		d->ddr.dhcp = atoi(field[5]);
		COPY(d->ddr.ip, field[6]);
		COPY(d->ddr.netmask, field[7]);
		COPY(d->ddr.gateway, field[8]);
		COPY(d->password, field[9]);
		COPY(d->username, field[10]);
	}
	if (f)
		fclose(f);
}

static bool write_devices(const DeviceList *list)
{
	const char *path = getenv("CHIPCONTROL_DEVICES");
	FILE *f = path ? fopen(path, "w") : NULL;

	if (!f)
		return false;
	for (int i = 0; i < list->count; i++) {
		const Device *d = &list->devs[i];
		fprintf(f, "%u;%s;%s;%s;%s;%d;%s;%s;%s;%s;%s\n", d->ddr.snr, d->ddr.id, d->ddr.name,
			d->ddr.beckname, d->ddr.physicaladdress, d->ddr.dhcp, d->ddr.ip, d->ddr.netmask,
			d->ddr.gateway, d->password, d->username);
	}
	return fclose(f) == 0;
}

/* Reads the file every 100 ms; calls the callback, without the lock, while the list is modified. */
static void *scan(void *unused)
{
	pthread_mutex_lock(&lock);
	for (bool first = true; !stop; first = false) {
		read_devices(&scanned);
		if (first || memcmp(&scanned, &current, sizeof(current))) {
			current = scanned;
			modified = true;
		}
		if (modified && callback) {
			void (*f)(void) = callback;
			in_callback = true;
			pthread_mutex_unlock(&lock);
			f();
			pthread_mutex_lock(&lock);
			in_callback = false;
			pthread_cond_broadcast(&callback_done);
		}
		pthread_mutex_unlock(&lock);
		usleep(100000);
		pthread_mutex_lock(&lock);
	}
	pthread_mutex_unlock(&lock);
	return unused;
}

static bool reset(void)
{
	pthread_mutex_lock(&lock);
	memset(&current, 0, sizeof(current));
	modified = false;
	callback = NULL;
	pthread_mutex_unlock(&lock);
	return true;
}

bool CCInit(void)
{
	return reset();
}

bool CCDeinit(void)
{
	return reset();
}

int32_t CCStartScan(void)
{
	pthread_mutex_lock(&lock);
	if (!scanning) {
		stop = false;
		scanning = pthread_create(&scan_thread, NULL, scan, NULL) == 0;
	}
	pthread_mutex_unlock(&lock);
	return 0;
}

int32_t CCStopScan(void)
{
	pthread_mutex_lock(&lock);
	bool was_scanning = scanning;
	stop = true;
	scanning = false;
	pthread_mutex_unlock(&lock);
	if (was_scanning)
		pthread_join(scan_thread, NULL);
	return 0;
}

bool CCModifiedDevice(void)
{
	pthread_mutex_lock(&lock);
	bool was_modified = modified;
	modified = false;
	pthread_mutex_unlock(&lock);
	return was_modified;
}

/* Once this returns on another thread than the scan thread, no call of the old callback runs. */
void CCRegisterModifiedCallback(void (*f)(void))
{
	pthread_mutex_lock(&lock);
	callback = f;
	while (in_callback && !pthread_equal(pthread_self(), scan_thread))
		pthread_cond_wait(&callback_done, &lock);
	pthread_mutex_unlock(&lock);
}

int CCGetAllDevsByArray(DevDataRecord *dda, int max)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < current.count && i < max; i++)
		dda[i] = current.devs[i].ddr;
	int count = current.count;
	pthread_mutex_unlock(&lock);
	return count;
}

static bool is_ipv4(const char *s)
{
	struct in_addr addr;
	return inet_pton(AF_INET, s, &addr) == 1;
}

int CCConfigureDeviceByDevDataRecord_Ext(DevDataRecord ddr, const char *password, const char *username)
{
	Device *d = NULL;
	int result = RESULT_OK;

	if (!ddr.dhcp && !(is_ipv4(ddr.ip) && is_ipv4(ddr.netmask)))
		return INVALID_ARGUMENT;
	pthread_mutex_lock(&lock);
	read_devices(&scanned);
	for (int i = 0; i < scanned.count && !d; i++)
		if (scanned.devs[i].ddr.snr == ddr.snr)
			d = &scanned.devs[i];
	if (!d)
		result = RESULT_NOT_FOUND;
	else if (*d->password && strcmp(d->password, password ? password : ""))
		result = RESULT_WRONG_PASSWORD;
	else if (*d->username && strcmp(d->username, username ? username : ""))
		result = RESULT_WRONG_USERNAME;
	else {
		COPY(d->ddr.name, ddr.name);
		d->ddr.dhcp = ddr.dhcp;
		COPY(d->ddr.ip, ddr.ip);
		COPY(d->ddr.netmask, ddr.netmask);
		COPY(d->ddr.gateway, ddr.gateway);
		if (write_devices(&scanned)) {
			current = scanned;
			modified = true;
		} else
			result = RESULT_FAILED;
	}
	pthread_mutex_unlock(&lock);
	return result;
}

int CCConfigureDeviceByDevDataRecord(DevDataRecord ddr, const char *password)
{
	return CCConfigureDeviceByDevDataRecord_Ext(ddr, password, NULL);
}
