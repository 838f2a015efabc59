/*
 * Stand-in for shell32.dll SHFileOperationW, for Mono on Linux.
 * RenleLor.dll.config maps "Shell32.dll" here with <dllmap>. Only the delete operation
 * that ShellFile.getParam_Delete builds is carried out (no progress window, no recycle bin):
 * each name of the NUL-separated pFrom list is removed, with '\' read as '/'.
 * Returns 0 when every name was removed.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define FO_DELETE 3

typedef struct {
	void *hwnd;
	uint32_t wFunc;
	const uint16_t *pFrom;
	const uint16_t *pTo;
	uint16_t fFlags;
	int32_t fAnyOperationsAborted;
	void *hNameMappings;
	const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* one UTF-16 name to UTF-8, '\' to '/'; returns the position after its NUL */
static const uint16_t *to_utf8(const uint16_t *s, char *out, size_t max)
{
	size_t n = 0;
	for (; *s; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
			s++;
		}
		if (c == '\\') c = '/';
		if (n + 4 >= max) break;
		if (c < 0x80) out[n++] = (char)c;
		else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
	return s + 1;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
	char path[4096];
	const uint16_t *p;
	int failed = 0;
	if (op == NULL || op->pFrom == NULL || op->wFunc != FO_DELETE) return 0x7C;	/* DE_INVALIDFILES */
	op->fAnyOperationsAborted = 0;
	for (p = op->pFrom; *p; ) {
		p = to_utf8(p, path, sizeof path);
		if (remove(path) != 0) failed = 1;
	}
	return failed ? 0x7C : 0;
}
