/* Stand-in for kernel32.dll's GetVolumeInformationW on Linux under Mono (see the README).
   It gives the serial of the volume that holds root from statvfs's f_fsid. */
#include <sys/statvfs.h>

typedef unsigned short wchar16;

int GetVolumeInformationW(const wchar16 *root, wchar16 *name, int nameSize, unsigned int *serial,
                          unsigned int *maxComponent, unsigned int *flags, wchar16 *fileSystem, int fsSize)
{
    char path[4096];
    struct statvfs info;
    int i;
    for (i = 0; root && root[i] && i < (int)sizeof path - 1; i++) path[i] = (char)root[i];
    path[i] = 0;
    if (!root || statvfs(path, &info) != 0) return 0;
    *serial = (unsigned int)(info.f_fsid ^ (info.f_fsid >> 32));
    *maxComponent = (unsigned int)info.f_namemax;
    *flags = 0;
    if (name && nameSize > 0) name[0] = 0;
    if (fileSystem && fsSize > 0) fileSystem[0] = 0;
    return 1;
}
