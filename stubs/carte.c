/*
 * Stand-in for the card-access libraries (CHIFA_*, SAM_*): not the real reader drivers.
 * It serves only the calls that Module1 makes, on a reader that is a folder on disk:
 *   $LECTEUR (default "lecteur")/as/  the insured's card, present while the folder exists
 *   $LECTEUR/ps/                      the professional's card
 * In a card's folder: "serie" (chip serial number in hex), "verrouille" (the token is locked),
 * the elementary files (a transparent file is a plain file, a record file a folder with one file
 * per record: 0, 1, ...), "session" while a session is open on the card, and what the card
 * was told: "etat", "essais", "pin".
 * Every call on a missing card but the status answers 0x6F00. Build: gcc -shared -fPIC -o libcarte.so carte.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>

typedef unsigned char byte;

#define OK 0
#define ERREUR 0x6F00
#define FICHIER_ABSENT 0x6A82
#define ENREGISTREMENT_ABSENT 0x6A83
#define PUK_FAUX 0x63C0

/* the file selected on the insured's card */
static char selection[4096];

/* path of name in the card's folder; returns 0 when the card is not in the reader */
static int chemin(char *out, const char *carte, const char *nom)
{
	const char *lecteur = getenv("LECTEUR");
	struct stat st;
	snprintf(out, 4096, "%s/%s", lecteur ? lecteur : "lecteur", carte);
	if (stat(out, &st) != 0 || !S_ISDIR(st.st_mode))
		return 0;
	if (nom) {
		strncat(out, "/", 4095 - strlen(out));
		strncat(out, nom, 4095 - strlen(out));
	}
	return 1;
}

static int existe(const char *path)
{
	struct stat st;
	return stat(path, &st) == 0;
}

static unsigned ecrire(const char *path, const void *data, size_t len)
{
	FILE *f = fopen(path, "wb");
	if (!f)
		return ERREUR;
	fwrite(data, 1, len, f);
	fclose(f);
	return OK;
}

static unsigned statut(const char *carte, unsigned *status)
{
	char path[4096];
	*status = 0;
	if (chemin(path, carte, "verrouille"))
		*status = existe(path) ? 2 : 1;
	return OK;
}

/* OK while the card is in its reader */
static unsigned verifier(const char *carte)
{
	char path[4096];
	return chemin(path, carte, NULL) ? OK : ERREUR;
}

static unsigned serie(const char *carte, byte *sn, byte snLen)
{
	char path[4096];
	unsigned v;
	int i;
	FILE *f;
	if (!chemin(path, carte, "serie"))
		return ERREUR;
	if (!(f = fopen(path, "r")))
		return FICHIER_ABSENT;
	memset(sn, 0, snLen);
	for (i = 0; i < snLen && fscanf(f, "%2x", &v) == 1; i++)
		sn[i] = (byte) v;
	fclose(f);
	return OK;
}

unsigned CHIFA_GetCardStatus(unsigned *status) { return statut("as", status); }
unsigned SAM_GetCardStatus(unsigned *status) { return statut("ps", status); }
/* "session" in the card's folder while a session is open on it */
static unsigned session(const char *carte, int ouverte)
{
	char path[4096];
	if (!chemin(path, carte, "session"))
		return ERREUR;
	if (ouverte)
		return ecrire(path, "", 0);
	unlink(path);
	return OK;
}

unsigned CHIFA_OpenSession(const char *reader) { return session("as", 1); }
unsigned SAM_OpenSession(const char *reader) { return session("ps", 1); }
unsigned CHIFA_CloseSession(void) { return session("as", 0); }
unsigned SAM_CloseSession(void) { return session("ps", 0); }
unsigned CHIFA_GetChipSerialNumber(byte *sn, byte snLen) { return serie("as", sn, snLen); }
unsigned SAM_GetChipSerialNumber(byte *sn, byte snLen) { return serie("ps", sn, snLen); }

static unsigned etat(const char *texte, const byte *data, byte len)
{
	char path[4096], contenu[300];
	int n;
	if (!chemin(path, "as", "etat"))
		return ERREUR;
	n = snprintf(contenu, sizeof contenu, "%s", texte);
	memcpy(contenu + n, data, len);
	return ecrire(path, contenu, n + len);
}

unsigned CHIFA_ActivateCard(byte *data, byte len) { return etat("active", (byte *) "", 0); }
unsigned CHIFA_UnlockCard(byte *data, byte len) { return etat("debloquee ", data, len); }

unsigned CHIFA_LockCard(byte *data, byte len)
{
	char motif[8];
	snprintf(motif, sizeof motif, "%u", len ? data[0] : 0);
	return etat("bloquee ", (byte *) motif, (byte) strlen(motif));
}

unsigned CHIFA_PinPadResetRetryCounter(byte *data, byte len)
{
	char path[4096];
	if (!chemin(path, "as", "essais"))
		return ERREUR;
	return ecrire(path, "3", 1);
}

/* mode 4: by name, as it is; mode 0: by id, its bytes in hex */
unsigned CHIFA_SelectFile(byte mode, byte options, byte *id, byte idLen, byte *response, byte *responseLen)
{
	char nom[600] = "";
	int i;
	if (mode == 4)
		memcpy(nom, id, idLen), nom[idLen] = 0;
	else
		for (i = 0; i < idLen; i++)
			sprintf(nom + 2 * i, "%02X", id[i]);
	if (!chemin(selection, "as", nom))
		return ERREUR;
	if (!existe(selection))
		return FICHIER_ABSENT;
	if (responseLen)
		*responseLen = 0;
	return OK;
}

unsigned CHIFA_UpdateBinary(byte fileId, unsigned short offset, byte *data, byte len)
{
	FILE *f;
	if (verifier("as"))
		return ERREUR;
	if (!(f = fopen(selection, "r+b")))
		return FICHIER_ABSENT;
	fseek(f, offset, SEEK_SET);
	fwrite(data, 1, len, f);
	fclose(f);
	return OK;
}

static void enregistrement(char *path, unsigned n)
{
	snprintf(path, 4096, "%.4000s/%u", selection, n);
}

unsigned CHIFA_WriteRecord(byte fileId, byte n, byte mode, byte *data, byte len)
{
	char path[4096];
	if (verifier("as"))
		return ERREUR;
	enregistrement(path, n);
	return ecrire(path, data, len);
}

unsigned CHIFA_AppendRecord(byte fileId, byte *data, byte len)
{
	char path[4096];
	unsigned n = 0;
	if (verifier("as"))
		return ERREUR;
	do
		enregistrement(path, n++);
	while (existe(path));
	return ecrire(path, data, len);
}

unsigned CHIFA_ReadRecord(byte fileId, byte n, byte *data, byte *len)
{
	char path[4096];
	FILE *f;
	if (verifier("as"))
		return ERREUR;
	enregistrement(path, n);
	if (!(f = fopen(path, "rb")))
		return ENREGISTREMENT_ABSENT;
	*len = (byte) fread(data, 1, *len, f);
	fclose(f);
	return OK;
}

/* XOR with the diversifier: a plain stand-in for the card's cryptography */
unsigned SAM_AESDiversifyAndEncrypt(byte *div, byte divLen, byte *data, byte len)
{
	int i;
	if (verifier("ps"))
		return ERREUR;
	for (i = 0; i < len && divLen; i++)
		data[i] ^= div[i % divLen];
	return OK;
}

unsigned SAM_ResetRetryCounter(byte *data, byte len)
{
	char path[4096];
	byte puk[256];
	size_t n;
	FILE *f;
	if (!chemin(path, "ps", "puk"))
		return ERREUR;
	if (!(f = fopen(path, "rb")))
		return FICHIER_ABSENT;
	n = fread(puk, 1, sizeof puk, f);
	fclose(f);
	if (n > len || memcmp(puk, data, n) != 0)
		return PUK_FAUX;
	chemin(path, "ps", "pin");
	if (ecrire(path, data + n, len - n))
		return ERREUR;
	chemin(path, "ps", "verrouille");
	unlink(path);
	return OK;
}
