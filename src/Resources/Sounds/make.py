# Writes one short plain-tone WAV (16-bit PCM, mono) per cue id in Sounds.cs, into this folder.
# Run: python3 make.py
import math, os, re, struct, wave

here = os.path.dirname(os.path.abspath(__file__))
source = open(os.path.join(here, "..", "..", "Sounds.cs"), encoding="utf-8").read()
for index, cue in enumerate(re.findall(r'Id = "((?:ring|notify)_\w+)"', source)):
    pitch = 440 * 2 ** (index % 12 / 12)
    seconds = 0.6 if cue.startswith("ring") else 0.25
    rate = 16000
    with wave.open(os.path.join(here, cue + ".wav"), "wb") as out:
        out.setnchannels(1); out.setsampwidth(2); out.setframerate(rate)
        frames = int(rate * seconds)
        out.writeframes(b"".join(struct.pack("<h", int(12000 * (1 - i / frames) * math.sin(2 * math.pi * pitch * i / rate)))
                                 for i in range(frames)))
