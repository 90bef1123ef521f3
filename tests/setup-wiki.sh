#!/bin/bash
# Installs Mono and Debian's MediaWiki under Apache, lays out a fresh wiki at
# http://localhost/mediawiki/ with the users the tests use (Watcher, who watches
# "Watched page", and Other), and starts Apache.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends mono-complete mediawiki apache2 libapache2-mod-php php-sqlite3 php-cli sqlite3

data=/var/lib/mediawiki/data
rm -rf $data /etc/mediawiki/LocalSettings.php
mkdir -p $data
cd /usr/share/mediawiki
php maintenance/install.php --dbtype sqlite --dbpath $data --dbname wikidb --server http://localhost --scriptpath /mediawiki --confpath /etc/mediawiki --pass WikiBiffAdmin1 WikiBiff Admin
php maintenance/createAndPromote.php Watcher WatcherPass1
php maintenance/createAndPromote.php Other OtherPass1
sqlite3 $data/wikidb.sqlite "INSERT INTO watchlist (wl_user, wl_namespace, wl_title) SELECT user_id, 0, 'Watched_page' FROM user WHERE user_name = 'Watcher'"
chown -R www-data:www-data $data
apachectl start
