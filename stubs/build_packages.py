#!/usr/bin/env python3
"""Builds what the update-server stand-in serves (not the real update server): the catalogue
src/Manifest.json with its package URLs pointed at BASE_URL, the core packages (zips of the stand-in
MSIs in stubs/packages) and one package a model, whose stand-in MSI is made from its catalogue entry.

Usage: build_packages.py OUT_DIR BASE_URL
"""
import json
import os
import sys
import uuid
import zipfile

REMOTE = "https://updater.example/non_du/ClientService/endpointmgmt/tallavo/"
STUBS = os.path.dirname(os.path.abspath(__file__))
CORE = {"X64": "x64", "ARM64": "arm64"}


def local(out, url):
    path = os.path.join(out, url[len(REMOTE):])
    os.makedirs(os.path.dirname(path), exist_ok=True)
    return path


def main(out, base_url):
    with open(os.path.join(STUBS, "..", "src", "Manifest.json")) as f:
        manifest = json.load(f)

    for key, arch in CORE.items():
        with zipfile.ZipFile(local(out, manifest["CoreInstallUrl"][key]), "w") as z:
            for msi in ("Torritix.Core.Services.msi", f"Torritix.AI.Framework.{arch}.msi"):
                z.write(os.path.join(STUBS, "packages", msi), msi)

    for m in manifest["Models"]:
        msi = {
            "ProductCode": "{%s}" % str(uuid.uuid5(uuid.NAMESPACE_URL, m["Name"])).upper(),
            "Uninstall": {"DisplayName": f"Torritix Model {m['Model']} {m['Hardware']} {m['Platform']}",
                          "DisplayVersion": manifest["Version"], "Publisher": "Torritix"},
            "Registry": {"SOFTWARE\\TORRITIX\\Torritix TechHub\\AgentRegistration\\{%s}" % m["AgentGuid"]:
                         {"": f"{m['Model']} agent", "Command": 0}},
            "Folders": [f"ProgramData/Torritix/Models/{m['Name']}"],
        }
        with zipfile.ZipFile(local(out, m["ZipUrl"]), "w") as z:
            z.writestr(f"{m['Name']}.msi", json.dumps(msi, indent=2))

    served = json.dumps(manifest, indent=2).replace(REMOTE, base_url)
    with open(os.path.join(out, "Manifest.json"), "w") as f:
        f.write(served + "\n")


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
