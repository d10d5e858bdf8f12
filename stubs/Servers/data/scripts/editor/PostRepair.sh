# PostRepair (Editor): nastaví spustitelnost editor.sh a zapíše postrepair.txt.
chmod +x editor.sh
echo "INSTALLATION_DIR=$INSTALLATION_DIR" > postrepair.txt
