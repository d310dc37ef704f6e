// Shared by the pages: one fetch helper and a place to show the server's answer.
async function call(method, url, body) {
  const options = { method, headers: {} };
  if (body instanceof FormData) options.body = body;
  else if (body !== undefined) {
    options.headers['Content-Type'] = 'application/json';
    options.body = JSON.stringify(body);
  }
  const response = await fetch(url, options);
  const text = await response.text();
  let data = text;
  try { data = text ? JSON.parse(text) : null; } catch { /* plain text answer */ }
  return { ok: response.ok, status: response.status, data };
}

// Printable text of the documents in an answer: X report {text}, sale {document: {text}},
// Z report {zReport: {text}, reportClosed: {text}}, document view {text}.
function documentTexts(data) {
  if (!data || typeof data !== 'object') return [];
  return [data, data.document, data.zReport, data.reportClosed]
    .filter(part => part && typeof part.text === 'string')
    .map(part => part.text);
}

function show(result) {
  const out = document.getElementById('out');
  const message = result.data && (result.data.detail || result.data.title || result.data.message || result.data.error);
  const texts = documentTexts(result.data);
  out.textContent = (result.ok ? 'OK ' : 'Помилка ') + result.status + '\n'
    + (message && (!result.ok || texts.length) ? message + '\n' : '')
    + (texts.length ? '\n' + texts.join('\n\n')
      : typeof result.data === 'string' ? result.data : JSON.stringify(result.data, null, 2));
  return result;
}

// For pages that need a signed-in account: without a session go to the account page.
async function requireSession() {
  const result = await call('GET', '/api/account/session');
  if (result.status === 401) {
    location.replace('/app/account.html');
    return false;
  }
  return true;
}

function value(id) { return document.getElementById(id).value.trim(); }

async function fillCompanies(selectId) {
  const result = await call('GET', '/api/companies');
  const select = document.getElementById(selectId);
  select.innerHTML = '';
  const companies = Array.isArray(result.data) ? result.data : [];
  for (const company of companies) {
    const option = document.createElement('option');
    option.value = company.id;
    option.textContent = company.legalName + ' (' + company.taxId + ')';
    select.appendChild(option);
  }
  return show(result);
}

async function fillCashiers(companySelectId, selectId) {
  const company = encodeURIComponent(document.getElementById(companySelectId).value);
  const result = await call('GET', `/api/companies/${company}/workspace`);
  const select = document.getElementById(selectId);
  select.innerHTML = '';
  for (const user of (result.data && result.data.users) || []) {
    const option = document.createElement('option');
    option.value = user.id;
    option.textContent = user.username + (user.fiscalNumber ? ' — каса ' + user.fiscalNumber : '');
    select.appendChild(option);
  }
  return show(result);
}
