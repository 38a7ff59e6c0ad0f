# Stand-in for the bundle's setup script, which the launcher runs in the bundle root: checks that
# the folders of an extracted bundle are there.
import os
import sys

missing = [name for name in ("outputs", "runtime", "work") if not os.path.isdir(name)]
for name in missing:
    print("Falta la carpeta " + name)
if missing:
    sys.exit(1)
print("Carpetas outputs, runtime y work presentes")
