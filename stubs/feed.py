#!/usr/bin/env python3
"""Stand-in for the vendor's NuGet v3 package feed, for running and testing ElneRel here.

python3 stubs/feed.py <folder> <port>   (port 0 picks a free one)

Serves on 127.0.0.1 one package version per *.nuspec file in <folder> (published = the file's
modification time) and prints its service index address as its first line. It answers what
NuGet.Protocol and NugetSearchService ask for: the service index, search, registration and the
flat container (version lists and .nupkg files, made on request). Anything else answers 404.
"""
import glob
import io
import json
import os
import sys
import zipfile
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse
from xml.etree import ElementTree

FIELDS = ("id", "version", "description", "summary", "tags", "releaseNotes")


def version_key(version):
    """Orders versions as NuGet does: numeric parts first, a release above its pre-releases."""
    release, _, pre = version.split("+")[0].partition("-")
    numbers = [int(part) for part in release.split(".")]
    numbers += [0] * (4 - len(numbers))
    labels = [(0, int(p), "") if p.isdigit() else (1, 0, p.lower()) for p in pre.split(".")] if pre else []
    return numbers, not pre, labels


def read_package(path):
    with open(path, "rb") as nuspec:
        data = nuspec.read()
    metadata = next(e for e in ElementTree.fromstring(data) if e.tag.split("}")[-1] == "metadata")
    package = {e.tag.split("}")[-1]: (e.text or "").strip() for e in metadata if e.tag.split("}")[-1] in FIELDS}
    published = datetime.fromtimestamp(os.path.getmtime(path), timezone.utc)
    package["published"] = published.isoformat().replace("+00:00", "Z")
    package["nuspec"] = data
    return package


def load_packages(folder):
    """Every version of each id (ids compared without case), oldest first."""
    packages = {}
    for path in glob.glob(os.path.join(folder, "*.nuspec")):
        package = read_package(path)
        packages.setdefault(package["id"].lower(), []).append(package)
    for versions in packages.values():
        versions.sort(key=lambda p: version_key(p["version"]))
    return packages


class FeedHandler(BaseHTTPRequestHandler):
    packages = {}

    def do_GET(self):
        url = urlparse(self.path)
        parts = [unquote(p) for p in url.path.strip("/").split("/")]
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        base = f"http://127.0.0.1:{self.server.server_address[1]}/v3"
        if parts[0] != "v3":
            return self.send(404)
        if parts[1:] == ["index.json"]:
            return self.send_json(self.service_index(base))
        if parts[1:] == ["search"]:
            return self.send_json(self.search(base, query))
        versions = self.packages.get(parts[2].lower(), []) if len(parts) > 2 else []
        if parts[1] == "registration" and parts[3:] == ["index.json"] and versions:
            return self.send_json(self.registration(base, versions))
        if parts[1] == "flatcontainer" and parts[3:] == ["index.json"] and versions:
            return self.send_json({"versions": [p["version"].lower() for p in versions]})
        if parts[1] == "flatcontainer" and len(parts) == 5:
            package = next((p for p in versions if p["version"].lower() == parts[3].lower()), None)
            if package and parts[4].lower() == f"{package['id']}.{package['version']}.nupkg".lower():
                return self.send(200, self.nupkg(package), "application/octet-stream")
        return self.send(404)

    @staticmethod
    def service_index(base):
        resources = [
            ("SearchQueryService", "search"),
            ("SearchQueryService/3.0.0-beta", "search"),
            ("SearchQueryService/3.0.0-rc", "search"),
            ("RegistrationsBaseUrl", "registration/"),
            ("RegistrationsBaseUrl/3.0.0-beta", "registration/"),
            ("RegistrationsBaseUrl/3.0.0-rc", "registration/"),
            ("RegistrationsBaseUrl/3.6.0", "registration/"),
            ("PackageBaseAddress/3.0.0", "flatcontainer/"),
        ]
        return {"version": "3.0.0", "resources": [{"@id": f"{base}/{path}", "@type": kind} for kind, path in resources]}

    def search(self, base, query):
        text = query.get("q", "").lower()
        prerelease = query.get("prerelease", "false").lower() == "true"
        hits = []
        for key in sorted(self.packages):
            versions = [p for p in self.packages[key] if prerelease or "-" not in p["version"]]
            if text in key and versions:
                newest = versions[-1]
                hit = self.metadata(newest)
                hit["versions"] = [{"version": p["version"], "downloads": 0,
                                    "@id": f"{base}/registration/{key}/{p['version'].lower()}.json"} for p in versions]
                hits.append(hit)
        skip, take = int(query.get("skip", 0)), int(query.get("take", 20))
        return {"totalHits": len(hits), "data": hits[skip:skip + take]}

    @staticmethod
    def metadata(package):
        entry = {field: package.get(field, "") for field in FIELDS}
        entry["tags"] = package.get("tags", "").split()
        entry["published"] = package["published"]
        entry["listed"] = True
        return entry

    def registration(self, base, versions):
        key = versions[0]["id"].lower()
        index = f"{base}/registration/{key}/index.json"
        leaves = []
        for package in versions:
            version = package["version"].lower()
            leaf_url = f"{base}/registration/{key}/{version}.json"
            entry = self.metadata(package)
            entry["@id"] = leaf_url
            leaves.append({"@id": leaf_url, "catalogEntry": entry,
                           "packageContent": f"{base}/flatcontainer/{key}/{version}/{key}.{version}.nupkg"})
        page = {"@id": f"{index}#page", "count": len(leaves), "items": leaves,
                "lower": versions[0]["version"], "upper": versions[-1]["version"]}
        return {"@id": index, "count": 1, "items": [page]}

    @staticmethod
    def nupkg(package):
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
            archive.writestr(f"{package['id']}.nuspec", package["nuspec"])
        return buffer.getvalue()

    def send_json(self, value):
        self.send(200, json.dumps(value).encode(), "application/json")

    def send(self, status, body=b"", content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


def main():
    folder, port = sys.argv[1], int(sys.argv[2])
    FeedHandler.packages = load_packages(folder)
    server = ThreadingHTTPServer(("127.0.0.1", port), FeedHandler)
    print(f"http://127.0.0.1:{server.server_address[1]}/v3/index.json", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
