# PreRepair (Editor): zapíše hodnotu DB_HOST do prerepair.txt v instalační složce.
echo "DB_HOST=$DB_HOST" > prerepair.txt
