/*
 * Stand-in for winmm.dll (the Windows sound device), for Mono on Linux.
 * KjSoundNs.dll.config maps "winmm.dll" here with <dllmap>. There is no sound device:
 * sounds and MIDI messages are accepted and dropped; the wave volume and the master
 * mixer's volume and mute controls keep the values set, so reading them back works.
 * Only the functions that KjSound and KjMidSeq declare are here.
 */
#include <stdint.h>
#include <stddef.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_INVALPARAM 11

/* sndPlaySoundW: the sound is accepted (TRUE) and not played. */
int sndPlaySoundW(const uint16_t *fname, int flags) { return fname != NULL ? 1 : 0; }

static uint32_t wave_volume = 0xFFFFFFFFu;
int waveOutGetVolume(void *hwo, uint32_t *vol)
{
	if (vol == NULL) return MMSYSERR_INVALPARAM;
	*vol = wave_volume;
	return MMSYSERR_NOERROR;
}
int waveOutSetVolume(void *hwo, uint32_t vol) { wave_volume = vol; return MMSYSERR_NOERROR; }

/* One mixer with one line; each control is known by its control type, which is also its id. */
#define CT_VOLUME 0x50030001u
#define CT_MUTE   0x20010002u
static uint32_t mixer_volume = 0xFFFFu;
static uint32_t mixer_mute = 0;

typedef struct { uint32_t cbStruct, dwDestination, dwSource, dwLineID; } MIXERLINE_HEAD;
typedef struct { uint32_t cbStruct, dwLineID, dwControlType, cControls, cbmxctrl; void *pamxctrl; } MIXERLINECONTROLS;
typedef struct { uint32_t cbStruct, dwControlID, dwControlType; } MIXERCONTROL_HEAD;
typedef struct { uint32_t cbStruct, dwControlID, cChannels, cMultipleItems, cbDetails; void *paDetails; } MIXERCONTROLDETAILS;

static uint32_t *mixer_value(uint32_t id)
{
	if (id == CT_VOLUME) return &mixer_volume;
	if (id == CT_MUTE) return &mixer_mute;
	return NULL;
}

uint32_t mixerOpen(uint32_t *phmx, uint32_t uMxId, uint32_t cb, uint32_t inst, uint32_t fdwOpen)
{
	if (phmx == NULL) return MMSYSERR_INVALPARAM;
	*phmx = 1;
	return MMSYSERR_NOERROR;
}
uint32_t mixerClose(uint32_t hmx) { return MMSYSERR_NOERROR; }

uint32_t mixerGetLineInfo(uint32_t hmx, MIXERLINE_HEAD *pmxl, uint32_t fdwInfo)
{
	if (pmxl == NULL) return MMSYSERR_INVALPARAM;
	pmxl->dwLineID = 1;
	return MMSYSERR_NOERROR;
}

uint32_t mixerGetLineControls(uint32_t hmx, MIXERLINECONTROLS *pmxlc, uint32_t fdwControls)
{
	MIXERCONTROL_HEAD *c;
	if (pmxlc == NULL || pmxlc->pamxctrl == NULL || mixer_value(pmxlc->dwControlType) == NULL)
		return MMSYSERR_INVALPARAM;
	c = (MIXERCONTROL_HEAD *)pmxlc->pamxctrl;
	c->dwControlID = pmxlc->dwControlType;
	c->dwControlType = pmxlc->dwControlType;
	return MMSYSERR_NOERROR;
}

uint32_t mixerGetControlDetails(uint32_t hmx, MIXERCONTROLDETAILS *pmxcd, uint32_t fdw)
{
	uint32_t *v = pmxcd != NULL ? mixer_value(pmxcd->dwControlID) : NULL;
	if (v == NULL || pmxcd->paDetails == NULL) return MMSYSERR_INVALPARAM;
	*(uint32_t *)pmxcd->paDetails = *v;
	return MMSYSERR_NOERROR;
}

uint32_t mixerSetControlDetails(uint32_t hmx, MIXERCONTROLDETAILS *pmxcd, uint32_t fdw)
{
	uint32_t *v = pmxcd != NULL ? mixer_value(pmxcd->dwControlID) : NULL;
	if (v == NULL || pmxcd->paDetails == NULL) return MMSYSERR_INVALPARAM;
	*v = *(uint32_t *)pmxcd->paDetails;
	return MMSYSERR_NOERROR;
}

/* MIDI output: messages are accepted and dropped. */
uint32_t midiOutOpen(void **phmo, uint32_t uDeviceID, void *cb, void *inst, uint32_t fdwOpen)
{
	if (phmo == NULL) return MMSYSERR_INVALPARAM;
	*phmo = (void *)1;
	return MMSYSERR_NOERROR;
}
uint32_t midiOutShortMsg(void *hmo, uint32_t dwMsg) { return MMSYSERR_NOERROR; }
uint32_t midiOutReset(void *hmo) { return MMSYSERR_NOERROR; }
uint32_t midiOutClose(void *hmo) { return MMSYSERR_NOERROR; }
