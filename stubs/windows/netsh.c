/* Stand-in for netsh.exe, which under Wine prints nothing. It answers the commands TelviRio's
 * IpHelper and LeakGuard send as Windows does: `advfirewall firewall add rule name=...` keeps
 * the rule (one line each, in C:\ProgramData\stubs\firewall.rules) and says "Ok.",
 * `advfirewall firewall delete rule name=...` removes every rule of that name or says "No rules
 * match the specified criteria.", and `interface ... set|add ...` says "Ok.". */
#include <windows.h>
#include <stdio.h>
#include <string.h>

#define RULES "C:\\ProgramData\\stubs\\firewall.rules"

int main(int argc, char **argv)
{
    char line[8192], name[1024] = "";
    int i;
    for (i = 1; i < argc; i++)
        if (!_strnicmp(argv[i], "name=", 5)) snprintf(name, sizeof name, "%s", argv[i] + 5);

    if (argc >= 5 && !_stricmp(argv[1], "advfirewall") && !_stricmp(argv[2], "firewall") && !_stricmp(argv[4], "rule") && name[0])
    {
        if (!_stricmp(argv[3], "add"))
        {
            FILE *f;
            CreateDirectoryA("C:\\ProgramData\\stubs", NULL);
            if (!(f = fopen(RULES, "a"))) return 1;
            fprintf(f, "name=%s", name);
            for (i = 5; i < argc; i++)
                if (_strnicmp(argv[i], "name=", 5)) fprintf(f, " %s", argv[i]);
            fputc('\n', f);
            fclose(f);
            printf("Ok.\n\n");
            return 0;
        }
        if (!_stricmp(argv[3], "delete"))
        {
            /* Every line but those of this name is written back. */
            char keep[65536] = "", prefix[1100];
            int found = 0;
            FILE *f = fopen(RULES, "r");
            snprintf(prefix, sizeof prefix, "name=%s ", name);
            if (f)
            {
                while (fgets(line, sizeof line, f))
                    if (!strncmp(line, prefix, strlen(prefix))) found++;
                    else if (strlen(keep) + strlen(line) < sizeof keep) strcat(keep, line);
                fclose(f);
            }
            if (!found) { printf("\nNo rules match the specified criteria.\n\n"); return 1; }
            if ((f = fopen(RULES, "w"))) { fputs(keep, f); fclose(f); }
            printf("\nDeleted %d rule(s).\nOk.\n\n", found);
            return 0;
        }
    }
    if (argc >= 4 && !_stricmp(argv[1], "interface") && (!_stricmp(argv[3], "set") || !_stricmp(argv[3], "add")))
    {
        printf("Ok.\n\n");
        return 0;
    }
    printf("The following command was not found: ");
    for (i = 1; i < argc; i++) printf("%s%s", argv[i], i + 1 < argc ? " " : "\n");
    return 1;
}
