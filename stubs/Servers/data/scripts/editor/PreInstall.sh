# PreInstall (Editor): zapíše hodnotu DB_HOST do preinstall.txt v instalační složce.
echo "DB_HOST=$DB_HOST" > preinstall.txt
