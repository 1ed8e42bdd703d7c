#!/usr/bin/env bash
# Starts the stand-ins of stubs/ and the controller over the example sessions (board, tweet
# search, live channel). Run from the repository root under X, e.g.: xvfb-run -a bash examples/run.sh
set -u
cd "$(dirname "$0")/.."
mkdir -p /tmp/tcoverlay-example
python3 stubs/board_server.py 18080 /tmp/tcoverlay-example/board &
python3 stubs/twitter_server.py 18081 &
python3 stubs/nicolive_server.py 18082 18083 &
python3 stubs/ad_server.py 18084 &
sleep 1
# The board starts empty: open the thread the board session looks for.
curl -s -o /dev/null -H "Content-Type: application/x-www-form-urlencoded; charset=UTF-8" \
  --data-urlencode bbs=live --data-urlencode "subject=実況スレ part1" \
  --data-urlencode "MESSAGE=スレ立て" http://127.0.0.1:18080/test/bbs.cgi

cp examples/tcoverlay.ini examples/option.xml bin/
# The stand-in desktop's one window: left top right bottom minimized.
echo "0 220 1024 760 0" > /tmp/tcoverlay-example/desktop.txt
export TCOVERLAY_DESKTOP=/tmp/tcoverlay-example/desktop.txt
export MONO_IOMAP=all http_proxy=http://127.0.0.1:18084 no_proxy=127.0.0.1,localhost

mono bin/tcoverlay.exe examples/board.xml &
sleep 8
# A second controller hands its session to the running one.
mono bin/tcoverlay.exe examples/twitter.xml
sleep 5
mono bin/tcoverlay.exe examples/nicolive.xml
wait %5
kill $(jobs -p) 2>/dev/null
