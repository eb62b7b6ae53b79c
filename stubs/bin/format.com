#!/bin/bash
# format.com の代替（スタンドイン）: Windows の format.com はここでは使えないため、
# SD カード代わりのフォルダ（マウントポイント）の中身を空にする。
# 使い方: format.com <ドライブ> [/FS:FAT32 /Q /Y …]  （2 番目以降の引数は無視）
#   "X:"（または "X:\"）-> /media/X、それ以外はパスとして扱う。
# マウントポイント自体は残す。フォルダが無ければエラーを表示して終了コード 1。
drive="$1"
if [ -z "$drive" ]; then
    echo "パラメーターが正しくありません。(ドライブ指定なし)" >&2
    exit 1
fi
if [[ "$drive" =~ ^([A-Za-z]):[\\/]?$ ]]; then
    target="/media/${BASH_REMATCH[1]}"
else
    target="${drive//\\//}"
fi
if [ ! -d "$target" ] || [ "$(cd "$target" && pwd -P)" = "/" ]; then
    echo "指定されたドライブが見つかりません: $drive ($target)" >&2
    exit 1
fi
if ! find "$target" -mindepth 1 -maxdepth 1 -exec rm -rf -- {} +; then
    echo "フォーマットに失敗しました: $drive ($target)" >&2
    exit 1
fi
echo "フォーマットが完了しました: $drive"
exit 0
