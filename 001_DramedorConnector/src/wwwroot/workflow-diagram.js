// Draws a workflow definition as its sections with their key/value lines. A scalar value can be
// edited in place: the change goes to the Workflows page (UpdateDiagramValue), and the YAML text it
// returns is shown in the editor and drawn again.
window.workflowDiagram = {
    render(elementId, yamlText, fileName, dotNetRef) {
        const element = document.getElementById(elementId);
        if (!element) {
            return;
        }

        element.replaceChildren();
        const title = document.createElement('div');
        title.className = 'diagram-file';
        title.textContent = fileName || 'Brak pliku workflow';
        element.appendChild(title);

        let section = null;
        let scalars = null;
        let blockIndent = -1;
        (yamlText || '').split('\n').forEach((text, line) => {
            const indent = text.length - text.trimStart().length;
            if (blockIndent >= 0 && (text.trim() === '' || indent > blockIndent)) {
                if (section && text.trim() !== '') {
                    section.appendChild(this.row(indent, 'diagram-block', text.trim()));
                }
                return;
            }

            blockIndent = -1;
            const match = /^(\s*)(-\s+)?([^:#'"]+):(?:\s+(.*))?$/.exec(text.replace(/\s+$/, ''));
            if (!match) {
                if (section && text.trim() !== '' && !text.trim().startsWith('#')) {
                    section.appendChild(this.row(indent, 'diagram-item', text.trim()));
                }
                return;
            }

            const key = (match[2] ? '- ' : '') + match[3].trim();
            const value = match[4] || '';
            if (indent === 0 && value === '') {
                section = this.section(element, key);
                return;
            }

            if (indent === 0 || !section) {
                scalars = scalars || this.section(element, 'workflow');
                section = scalars;
            }

            const row = this.row(indent, 'diagram-row', '');
            const label = document.createElement('span');
            label.className = 'diagram-key';
            label.textContent = key;
            row.appendChild(label);
            if (value === '' || /^[|>][-+]?$/.test(value)) {
                blockIndent = value === '' ? -1 : indent;
                row.classList.add('diagram-group');
            } else {
                const input = document.createElement('input');
                input.className = 'diagram-value';
                input.value = value.replace(/^(["'])(.*)\1$/, '$2');
                input.setAttribute('aria-label', key);
                input.addEventListener('change', async () => {
                    const updated = await dotNetRef.invokeMethodAsync('UpdateDiagramValue', line, input.value);
                    const editor = document.getElementById('yaml-editor');
                    if (editor) {
                        editor.value = updated;
                    }
                    this.render(elementId, updated, fileName, dotNetRef);
                });
                row.appendChild(input);
            }
            section.appendChild(row);
        });
    },

    section(element, title) {
        const section = document.createElement('div');
        section.className = 'diagram-section';
        const heading = document.createElement('h3');
        heading.textContent = title;
        section.appendChild(heading);
        element.appendChild(section);
        return section;
    },

    row(indent, className, text) {
        const row = document.createElement('div');
        row.className = className;
        row.style.paddingLeft = (indent * 6) + 'px';
        row.textContent = text;
        return row;
    }
};
