#!/bin/sh
# The test server's username/password check (auth-user-pass-verify ... via-file): the file holds
# the user name on its first line and the password on its second.
[ "$(sed -n 1p "$1")" = "tester" ] && [ "$(sed -n 2p "$1")" = "secret" ]
