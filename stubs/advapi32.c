/*
 * Stand-in for Windows' account lookup (LookupAccountSid in advapi32.dll), which these machines
 * do not have. It answers from an accounts file named by the environment variable
 * E2KFDACL_ACCOUNTS, one account a line, fields separated by commas:
 *     SID,account-type number,domain,name
 * for example "S-1-5-21-1-2-3-1001,1,DOM,alice". The type numbers are Windows' SID_NAME_USE
 * values (1 user, 2 group, 4 alias, 5 well-known group, 6 deleted account).
 * Built as libadvapi32.dll.so by stubs/advapi32.targets.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Writes the binary SID as "S-R-A-s1-s2-...". */
static void sid_to_text(const unsigned char *sid, char *text)
{
	unsigned long long authority = 0;
	int i;

	for (i = 2; i < 8; i++)
		authority = (authority << 8) | sid[i];
	text += sprintf(text, "S-%u-%llu", sid[0], authority);
	for (i = 0; i < sid[1]; i++)
	{
		const unsigned char *p = sid + 8 + 4 * i;
		text += sprintf(text, "-%u", p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24);
	}
}

int LookupAccountSid(const char *system_name, const void *sid, char *name, int *name_size,
	char *domain, int *domain_size, int *use)
{
	char wanted[400], line[1024];
	const char *path = getenv("E2KFDACL_ACCOUNTS");
	FILE *accounts;
	int found = 0;

	(void)system_name;
	if (path == NULL || (accounts = fopen(path, "r")) == NULL)
		return 0;
	sid_to_text((const unsigned char *)sid, wanted);

	while (fgets(line, sizeof line, accounts) != NULL)
	{
		char *type, *account_domain, *account_name;

		line[strcspn(line, "\r\n")] = '\0';
		if ((type = strchr(line, ',')) == NULL)
			continue;
		*type++ = '\0';
		if (strcmp(line, wanted) != 0 || (account_domain = strchr(type, ',')) == NULL)
			continue;
		*account_domain++ = '\0';
		if ((account_name = strchr(account_domain, ',')) == NULL)
			continue;
		*account_name++ = '\0';

		/* Both names must fit with their terminators, as the sizes are counted. */
		if ((int)strlen(account_name) < *name_size && (int)strlen(account_domain) < *domain_size)
		{
			strcpy(name, account_name);
			strcpy(domain, account_domain);
			*name_size = (int)strlen(account_name);
			*domain_size = (int)strlen(account_domain);
			*use = atoi(type);
			found = 1;
		}
		break;
	}
	fclose(accounts);
	return found;
}
