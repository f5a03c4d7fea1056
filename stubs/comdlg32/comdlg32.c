/* Stand-in for the Windows open-file dialog (comdlg32.dll's GetOpenFileName) on this machine.
   It "picks" the file named by the environment variable DURAK_OPEN_FILE; unset or empty, the dialog is cancelled. */
#include <stdlib.h>
#include <string.h>

typedef struct {
    int structSize; void *dlgOwner; void *instance;
    char *filter; char *customFilter; int maxCustFilter; int filterIndex;
    char *file; int maxFile; char *fileTitle; int maxFileTitle;
    char *initialDir; char *title; int flags; short fileOffset; short fileExtension;
    char *defExt; void *custData; void *hook; char *templateName; void *reservedPtr; int reservedInt; int flagsEx;
} OpenFileName;

int GetOpenFileName(OpenFileName *dialog)
{
    const char *path = getenv("DURAK_OPEN_FILE");
    if (path == NULL || *path == '\0' || dialog == NULL || dialog->file == NULL) return 0;
    size_t length = strlen(path);
    if (length >= (size_t)dialog->maxFile) return 0;
    memcpy(dialog->file, path, length + 1);
    const char *name = strrchr(path, '/');
    dialog->fileOffset = (short)(name ? name - path + 1 : 0);
    const char *dot = strrchr(path, '.');
    dialog->fileExtension = (short)(dot ? dot - path + 1 : 0);
    return 1;
}
