# PreUpdate (Editor): zapíše hodnotu DB_HOST do preupdate.txt v instalační složce.
echo "DB_HOST=$DB_HOST" > preupdate.txt
