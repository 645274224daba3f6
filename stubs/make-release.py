#!/usr/bin/env python3
"""Stand-in for the official release server's content: writes OUT/www (client-release.json and every
artifact it names, with true sizes and sha256) and OUT/games (sample game folders to try the helper
on). Usage: make-release.py OUT LAUNCHER_EXE PATCHER_EXE. Placeholder files are plain bytes, the
same on every run, so hashes and the helper's download cache stay valid."""
import hashlib, io, json, os, random, shutil, sys, zipfile

out, launcher_exe, patcher_exe = sys.argv[1:4]
www, games = os.path.join(out, 'www'), os.path.join(out, 'games')
DOWNLOAD, LAUNCHER = 'https://download.game-portal.example/', 'https://launcher.game-portal.example/'
OLD, CURRENT = ('252.1', '252'), ('253.2', '253')


def data(name, size):
    return random.Random(name).randbytes(size)


def sha(content):
    return hashlib.sha256(content).hexdigest()


def spec(path, content):
    return {'path': path, 'bytes': len(content), 'sha256': sha(content)}


def version_files(version):
    """Fingerprints differ by version; the other required files are the same in both."""
    files = {'Data/Base.wz': data('Base' + version, 40000), 'Data/Character.wz': data('Character' + version, 60000)}
    for name in ('Map', 'Sound', 'String', 'UI'):
        files['Data/%s.wz' % name] = data(name, 20000)
    return files


def publish(folder, name, content, base):
    os.makedirs(os.path.join(www, folder), exist_ok=True)
    with open(os.path.join(www, folder, name), 'wb') as f:
        f.write(content)
    return {'url': base + folder + '/' + name, 'bytes': len(content), 'sha256': sha(content), 'fileName': name}


def archive(folder, name, files, entry, base):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as z:
        for path, content in files.items():
            z.writestr(zipfile.ZipInfo(path, (2024, 1, 1, 0, 0, 0)), content)
    item = publish(folder, name, buffer.getvalue(), base)
    item.update(files=[spec(p, c) for p, c in files.items()], entryPoint=entry, zipEncoding='utf-8')
    return item


def read(path):
    with open(path, 'rb') as f:
        return f.read()


def game(path, version, executable, skip=(), extra=()):
    shutil.rmtree(path, ignore_errors=True)
    for relative, content in list(version_files(version).items()) + [('MapleStory.exe', executable)] + list(extra):
        if relative in skip:
            continue
        target = os.path.join(path, relative)
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, 'wb') as f:
            f.write(content)


shutil.rmtree(www, ignore_errors=True)
official = data('MapleStory.exe', 17 << 20)
patch = archive('files', 'patch-252.1-253.2.zip', dict([('UpgradePatch.exe', read(patcher_exe))] + [
    (p, c) for p, c in version_files(CURRENT[0]).items() if p in ('Data/Base.wz', 'Data/Character.wz')]), 'UpgradePatch.exe', DOWNLOAD)
patch.update(fromVersion=OLD[0], fromMajor=OLD[1], toVersion=CURRENT[0], toMajor=CURRENT[1])
catalog = {
    'schemaVersion': 1, 'currentMajor': CURRENT[1], 'currentVersion': CURRENT[0],
    'executable': publish('files', 'MapleStory.exe', official, DOWNLOAD),
    'launcher_v2': archive('launcher', 'launcher_v2.zip', {'貓貓TMS登入器.exe': read(launcher_exe), 'HostShield.exe': data('HostShield', 300000),
                                                          'XCGUI.dll': data('XCGUI', 500000)}, '貓貓TMS登入器.exe', LAUNCHER),
    'lrpath': archive('launcher', 'lrpath.zip', {'LRpath/LRProc.exe': data('LRProc', 80000), 'LRpath/LRHookx32.dll': data('LRHook', 120000),
                                                 'LRpath/LRConfig.xml': b'<LRConfig><CodePage>950</CodePage><LCID>1028</LCID></LRConfig>\n'},
                      'LRpath/LRProc.exe', LAUNCHER),
    'versions': [{'version': v, 'major': m, 'files': [spec(p, c) for p, c in version_files(v).items() if p in ('Data/Base.wz', 'Data/Character.wz')],
                  'requiredFiles': [{'path': p, 'bytes': len(c)} for p, c in version_files(v).items()]} for v, m in (OLD, CURRENT)],
    'patches': [patch],
}
with open(os.path.join(www, 'client-release.json'), 'w', encoding='utf-8') as f:
    json.dump(catalog, f, ensure_ascii=False, indent=1)

outdated = data('MapleStory.exe old', 3 << 20)
shutil.rmtree(games, ignore_errors=True)
game(os.path.join(games, 'old-252.1'), OLD[0], outdated, extra=[(n, data(n + ' old', 2000)) for n in ('貓貓TMS登入器.exe', 'HostShield.exe', 'XCGUI.dll')])
game(os.path.join(games, 'current-outdated-exe'), CURRENT[0], outdated)
game(os.path.join(games, 'missing-file'), CURRENT[0], outdated, skip=('Data/Map.wz',))
game(os.path.join(games, '楓之谷', 'game'), CURRENT[0], outdated)
game(os.path.join(games, 'outer', 'MapleStory'), CURRENT[0], outdated)
with zipfile.ZipFile(os.path.join(games, 'client.zip'), 'w') as z:
    z.writestr('MapleStory/readme.txt', 'not extracted yet\n')
print('release in', www, 'and sample folders in', games)
