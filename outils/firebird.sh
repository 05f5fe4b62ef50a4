#!/usr/bin/env bash
# Démarre (si besoin) un serveur Firebird 3 privé sur le port 3100 de toutes les interfaces (il sert aussi les autres
# postes d'un dossier client/serveur), sans systemd ni /etc.
# Dossier du serveur : $FIREBIRD_PRIVE (défaut /tmp/zalritix-firebird). Mot de passe SYSDBA : $ZALRITIX_FB_MDP (défaut masterkey).
set -e
R=${FIREBIRD_PRIVE:-/tmp/zalritix-firebird}
MDP=${ZALRITIX_FB_MDP:-masterkey}
if (exec 3<>/dev/tcp/127.0.0.1/3100) 2>/dev/null; then exit 0; fi
LIB=/usr/lib/$(dpkg-architecture -qDEB_HOST_MULTIARCH)/firebird/3.0
mkdir -p $R/lock $R/data
printf 'RemoteServicePort = 3100\nSecurityDatabase = %s/security3.fdb\n' $R > $R/firebird.conf
printf 'security.db = %s/security3.fdb\n{\n\tRemoteAccess = false\n}\n' $R > $R/databases.conf
cp /etc/firebird/3.0/plugins.conf $R/; ln -sfn $LIB/firebird.msg $R/firebird.msg; ln -sfn $LIB/intl $R/intl
export FIREBIRD=$R FIREBIRD_LOCK=$R/lock
if [ ! -f $R/security3.fdb ]; then
  echo "create database '$R/security3.fdb';" | isql-fb -q
  isql-fb -q -user SYSDBA -i /usr/share/firebird/3.0/security.sql $R/security3.fdb
  echo "create or alter user SYSDBA password '$MDP' using plugin Srp; commit;" | isql-fb -q -user SYSDBA $R/security3.fdb
fi
nohup /usr/sbin/firebird > $R/server.log 2>&1 &
for i in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/3100) 2>/dev/null; then exit 0; fi
  sleep 0.2
done
echo "Firebird ne répond pas sur 127.0.0.1:3100" >&2; cat $R/server.log >&2; exit 1
