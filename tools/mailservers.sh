#!/usr/bin/env bash
# Real mail servers from Debian for SignService's mail workers, on 127.0.0.1 only: Dovecot (IMAP 10143,
# POP3 10110; plain logins, users from a passwd-file) serving the mailboxes, and Postfix (SMTP 10025)
# delivering mail for @signservice.test into them. Everything lives in one folder (MAILSERVERS_DIR,
# default /tmp/signservice-mail, emptied at each start); the system's own configuration is left alone.
#   tools/mailservers.sh start [user...]   configure and start; each user is user@signservice.test, password "secret"
#   tools/mailservers.sh stop              stop what start started
# Needs root and the packages dovecot-imapd dovecot-pop3d postfix.
set -e
dir=${MAILSERVERS_DIR:-/tmp/signservice-mail}
stop() {
  [ -f "$dir/dovecot.conf" ] && dovecot -c "$dir/dovecot.conf" stop 2>/dev/null || true
  [ -f "$dir/postfix/main.cf" ] && postfix -c "$dir/postfix" stop 2>/dev/null || true
}
if [ "$1" = stop ]; then stop; exit 0; fi
[ "$1" = start ] || { echo "usage: $0 start [user...] | stop" >&2; exit 2; }
shift
stop
rm -rf "$dir"
id vmail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin vmail
uid=$(id -u vmail); gid=$(id -g vmail)
mkdir -p "$dir/mail" "$dir/run" "$dir/postfix"
chown vmail:vmail "$dir/mail"
: > "$dir/users"; : > "$dir/postfix/mailboxes"
for user in "$@"; do
  echo "$user@signservice.test:{PLAIN}secret" >> "$dir/users"
  echo "$user@signservice.test signservice.test/$user/Maildir/" >> "$dir/postfix/mailboxes"
done
cat > "$dir/dovecot.conf" <<CONF
protocols = imap pop3
listen = 127.0.0.1
base_dir = $dir/run
state_dir = $dir/run
log_path = $dir/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = scheme=PLAIN $dir/users
}
userdb {
  driver = static
  args = uid=$uid gid=$gid home=$dir/mail/%d/%n
}
mail_location = maildir:$dir/mail/%d/%n/Maildir
pop3_uidl_format = %08Xu%08Xv
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF
cp /etc/postfix/master.cf "$dir/postfix/master.cf"
sed -i 's/^smtp \{2,\}inet/10025 inet/' "$dir/postfix/master.cf"
cat > "$dir/postfix/main.cf" <<CONF
compatibility_level = 3.6
queue_directory = $dir/queue
data_directory = $dir/data
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
myhostname = localhost
mydestination =
mynetworks = 127.0.0.0/8
smtpd_relay_restrictions = permit_mynetworks reject
smtpd_tls_security_level = none
alias_maps =
virtual_mailbox_domains = signservice.test
virtual_mailbox_base = $dir/mail
virtual_mailbox_maps = texthash:$dir/postfix/mailboxes
virtual_uid_maps = static:$uid
virtual_gid_maps = static:$gid
maillog_file = $dir/postfix.log
maillog_file_prefixes = $dir
CONF
mkdir -p "$dir/queue" "$dir/data"
chown postfix "$dir/data"
postfix -c "$dir/postfix" set-permissions >/dev/null 2>&1 || true
postfix -c "$dir/postfix" start
dovecot -c "$dir/dovecot.conf"
