import hashlib
import os
import sqlite3

import pytest

from conftest import make_app, run, run_to_error, zip_folder


@pytest.fixture
def cloud(tmp_path):
    """DROPBOX_ROOT with the package zips of project sib in /solvorio/update/sib/."""
    root = tmp_path / 'dropbox'
    files = make_app(tmp_path / 'package' / 'app')
    zip_folder(files, root / 'solvorio' / 'update' / 'sib' / 'app.zip')
    (tmp_path / 'package' / 'data').mkdir()
    (tmp_path / 'package' / 'data' / 'data.txt').write_text('one')
    zip_folder(tmp_path / 'package' / 'data', root / 'solvorio' / 'update' / 'sib' / 'data.zip')
    return root


def attachments(sqlserver):
    return {r[0]: r[1:] for r in sqlserver.database('Sib_Att').execute(
        'select Name || FileExtension, ID, ListID, ContentHash from Attachment')}


def test_update_from_cloud_downloads_only_changed_zip(sqlserver, cloud, tmp_path):
    env = dict(os.environ, DROPBOX_ROOT=str(cloud))
    target = tmp_path / 'target'
    folder = cloud / 'solvorio' / 'update' / 'sib'
    code, err = run('-from-cloud=sib', '-target=' + str(target), *sqlserver.args, '-db-name=Sib', '-db-create', env=env)
    assert code == 0, err
    assert (target / 'data.txt').read_text() == 'one' and (target / 'Solvorio.Common.dll').exists()
    assert (target / 'app.config').exists()
    first = attachments(sqlserver)
    for name in ('app.zip', 'data.zip'):
        assert first[name][2] == hashlib.sha256((folder / name).read_bytes()).hexdigest()

    (tmp_path / 'package' / 'data' / 'data.txt').write_text('two')
    zip_folder(tmp_path / 'package' / 'data', folder / 'data.zip')
    code, err = run('-from-cloud=sib', '-target=' + str(target), env=env)
    assert code == 0, err
    assert (target / 'data.txt').read_text() == 'two'
    second = attachments(sqlserver)
    assert second['app.zip'][0] == first['app.zip'][0]
    assert second['app.zip'][1] == second['data.zip'][1] != first['app.zip'][1]
    assert second['data.zip'][2] == hashlib.sha256((folder / 'data.zip').read_bytes()).hexdigest()


def test_db_zip_is_used_only_with_db_restore_once_app_config_exists(sqlserver, cloud, tmp_path):
    backup = tmp_path / 'backup' / 'sib.en.bak'
    backup.parent.mkdir()
    db = sqlite3.connect(backup)
    db.executescript("""create table IDGuide (ID integer primary key autoincrement, ClassName text);
        create table VersionInfo (ID int primary key, ObjVer int, Name text, Time datetime);
        insert into VersionInfo values (7, 1, 'from db.zip', '2026-01-02 03:04:05.000');""")
    db.close()
    zip_folder(backup.parent, cloud / 'solvorio' / 'update' / 'sib' / 'db.zip')
    env = dict(os.environ, DROPBOX_ROOT=str(cloud))

    for name, restore in (('Created', []), ('Restored', ['-db-restore'])):
        code, err = run('-from-cloud=sib', '-project=sib', '-target=' + str(make_app(tmp_path / name)),
                        *sqlserver.args, '-db-name=' + name, '-db-create', '-culture=en', *restore, env=env)
        assert code == 0, err
    assert sqlserver.database('Created').execute('select Name from VersionInfo where ID = 7').fetchone() is None
    assert sqlserver.database('Restored').execute('select Name from VersionInfo where ID = 7').fetchone() == ('from db.zip',)


def test_cloud_errors_are_shown_until_closed(cloud, tmp_path):
    env = dict(os.environ, DROPBOX_ROOT=str(cloud))
    code, err = run_to_error('Path not found', '-from-cloud=nothere', '-target=' + str(tmp_path / 'target'), env=env)
    assert code != 0
    assert 'Path not found' in err

    # a file whose size is given as 4096 bytes and whose content is shorter: the download ends early
    (cloud / 'solvorio' / 'update' / 'sib' / 'app.zip').unlink()
    (cloud / 'solvorio' / 'update' / 'sib' / 'app.zip').symlink_to('/sys/devices/system/cpu/online')
    code, err = run_to_error('ended after', '-from-cloud=sib', '-target=' + str(tmp_path / 'target'), env=env)
    assert code != 0
