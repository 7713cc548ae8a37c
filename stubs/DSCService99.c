/*
 * Stand-in for the native service library DSCService99, which can't be had here.
 * It is a licence service's stand-in, so it always refuses: it grants nothing, holds no key,
 * and no setting, date or argument makes it grant. Its reads answer as a service with no
 * licence. Every call prints one line to stdout with what it received, so a run shows that
 * the marshalling reached the native side.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* The wrapper allocates 4 bytes for the service object: it holds nothing but a zero word. */
typedef struct
{
    int32_t iReserved;
} DSCService99;

static const char *Text(const char *s)
{
    return s != NULL ? s : "(null)";
}

static void PrintStrings(char **strings, int iCount)
{
    for (int i = 0; i < iCount; ++i)
    {
        printf(" \"%s\"", Text(strings[i]));
    }
}

static void Refuse(const char *sWhat)
{
    printf("DSCService99 stand-in: %s: refused\n", sWhat);
    fflush(stdout);
}

static void RefuseIndex(const char *sWhat, int Index)
{
    printf("DSCService99 stand-in: %s(%d): refused\n", sWhat, Index);
    fflush(stdout);
}

DSCService99 *ConstructService(DSCService99 *pService)
{
    memset(pService, 0, sizeof(DSCService99));
    printf("DSCService99 stand-in: ConstructService: constructed with no licence\n");
    fflush(stdout);
    return pService;
}

void DS5288(DSCService99 *pC)
{
    printf("DSCService99 stand-in: DS5288: shut down\n");
    fflush(stdout);
}

void DS4552(DSCService99 *pC, char **initStrings, int iNumInitStrings, int iRegnil)
{
    printf("DSCService99 stand-in: DS4552: %d init strings, iRegnil %d:", iNumInitStrings, iRegnil);
    PrintStrings(initStrings, iNumInitStrings);
    printf("; refused\n");
    fflush(stdout);
}

void DS0766(DSCService99 *pC)
{
    Refuse("DS0766");
}

uint32_t DS9293(DSCService99 *pC, int Index)
{
    RefuseIndex("DS9293", Index);
    return 0;
}

int64_t DS7156(DSCService99 *pC, int Index)
{
    RefuseIndex("DS7156", Index);
    return 0;
}

uint32_t DS4801(DSCService99 *pC)
{
    Refuse("DS4801");
    return 0;
}

const char *DS8666(DSCService99 *pC)
{
    Refuse("DS8666");
    return "";
}

/* The bool arguments and results arrive marshalled as 4-byte integers. */
int32_t DS6755(DSCService99 *pC)
{
    Refuse("DS6755");
    return 0;
}

int DS8475(DSCService99 *pC, int Index)
{
    RefuseIndex("DS8475", Index);
    return 0;
}

void DS7374(DSCService99 *pC, int32_t bDialog)
{
    printf("DSCService99 stand-in: DS7374: bDialog %d; refused\n", bDialog);
    fflush(stdout);
}

void DS9016(DSCService99 *pC, int lMessage, char **Parameters, int iNum, int lMain, int lSub,
            char *Name, char *Cap, int32_t bDialog)
{
    printf("DSCService99 stand-in: DS9016: lMessage %d, lMain %d, lSub %d, Name \"%s\", Cap \"%s\", bDialog %d, %d parameters:",
           lMessage, lMain, lSub, Text(Name), Text(Cap), bDialog, iNum);
    PrintStrings(Parameters, iNum);
    printf("; refused\n");
    fflush(stdout);
}
