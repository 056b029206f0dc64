/* Stand-in for HP's HpBatteryCdm.dll: CDM reporting.
   Each call writes one line saying what it got, appended to the file named by CDM_LOG, else to standard output. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void Report(const char *Format, ...)
{
    const char *Path = getenv("CDM_LOG");
    FILE *Log = Path != NULL ? fopen(Path, "a") : stdout;
    va_list Args;

    if (Log == NULL)
    {
        return;
    }
    va_start(Args, Format);
    vfprintf(Log, Format, Args);
    va_end(Args);
    fputc('\n', Log);
    if (Log == stdout)
    {
        fflush(Log);
    }
    else
    {
        fclose(Log);
    }
}

void CDM_HandleCommandLineOptions(int argc, char **argv)
{
    int i;
    Report("CDM_HandleCommandLineOptions: %s", argc > 0 ? argv[0] : "");
    for (i = 1; i < argc; i++)
    {
        Report("CDM_HandleCommandLineOptions option: %s", argv[i]);
    }
}

void CDM_LogString(const char *ResultString)
{
    Report("CDM_LogString: %s", ResultString);
}

void CDM_LogError(const char *ErrorMessage, const char *ErrorCode)
{
    Report("CDM_LogError: %s (%s)", ErrorMessage, ErrorCode);
}

void CDM_LogResult(unsigned int ResultCode)
{
    Report("CDM_LogResult: %u", ResultCode);
}

void CDM_UpdatePercentage(unsigned int Percent)
{
    Report("CDM_UpdatePercentage: %u", Percent);
}

void CDM_EndTest(int Status)
{
    Report("CDM_EndTest: %d", Status);
}
