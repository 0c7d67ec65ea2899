#!/usr/bin/env python3
"""Builds the translation module parts that ZalteTra's installer ships in Modules/ (stand-ins):
0.61.0.zip.001/.002 from module/ and py311-cu124.zip.001/.002 from gpu/, each zip cut in two.
Run it after changing module/ or gpu/."""
import io
import os
import zipfile

here = os.path.dirname(os.path.abspath(__file__))


def build(source, name):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, files in sorted(os.walk(source)):
            for file in sorted(files):
                path = os.path.join(folder, file)
                entry = zipfile.ZipInfo(os.path.relpath(path, source).replace(os.sep, "/"), date_time=(2026, 1, 1, 0, 0, 0))
                entry.compress_type = zipfile.ZIP_DEFLATED
                with open(path, "rb") as content:
                    archive.writestr(entry, content.read())
    data = data.getvalue()
    half = len(data) // 2
    for suffix, part in ((".001", data[:half]), (".002", data[half:])):
        with open(os.path.join(here, "Modules", name + suffix), "wb") as output:
            output.write(part)


build(os.path.join(here, "module"), "0.61.0.zip")
build(os.path.join(here, "gpu"), "py311-cu124.zip")
